/*
 * Entry point for a BepInEx plugin. On Awake it binds the configuration, detects an optional
 * companion AI plugin, applies Harmony patches, starts a watcher coroutine and initialises the
 * front end. Afterwards it forwards Update and OnGUI to the front end, enforces the cursor in
 * LateUpdate and saves on quit.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UngodlyResearchMEC;
using UnityEngine;

namespace UngodlyDNOResearch
{
	[BepInPlugin(Guid, PluginName, Version)]
	[BepInDependency(AiBridge.AiGuid, BepInDependency.DependencyFlags.SoftDependency)]
	public sealed class ResearchPlugin : BaseUnityPlugin
	{
		public const string Guid = "com.jalvarix.ungodlydiplomacyresearch";
		public const string PluginName = "Ungodly Diplomacy Research";
		public const string Version = "1.2.0";
		public const string Author = "JalvaRix (MelvaTec)";

		internal static ResearchPlugin Instance;
		internal static ManualLogSource Log;

		private Harmony _harmony;
		private bool _errorReported;

		void Awake()
		{
			Instance = this;
			Log = Logger;

			// Auto-save is off while RConfig binds its entries, so a single explicit Save writes
			// the file afterwards.
			Config.SaveOnConfigSet = false;
			RConfig.Bind(Config);
			Config.Save();
			// Any later setting change, from any entry, triggers a runtime refresh.
			Config.SettingChanged += delegate { ResearchRuntime.OnConfigChanged(); };

			AiBridge.Detect();

			_harmony = new Harmony(Guid);
			RPatches.Apply(_harmony);

			// The watcher runs in the realtime segment under WatcherTag, and its handle is kept on
			// FrontEnd.
			FrontEnd.WatcherHandle = Timing.RunCoroutine(ResearchRuntime.WatchLoop(), Segment.RealtimeUpdate, ResearchRuntime.WatcherTag);
			FrontEnd.Initialize();
			Log.LogInfo(PluginName + " " + Version + " by " + Author + " loaded - ungodly madly vastly enhanced, advanced, and improved repeatable research, cost scaling, Research Mastery and coroutines. Press " + RConfig.MenuKey.Value + " for settings.");
			if (AiBridge.Present)
				Log.LogInfo("[Compat] Ungodly Diplomacy AI " + AiBridge.AiVersion +
					" detected: shared cursor hand-over, coroutine redirect hand-off and no-teleport speed limits are active.");
		}

		void Update()
		{
			try
			{
				FrontEnd.FrameUpdate(FrontEndSource.PluginObject);
			}
			catch (System.Exception e) { Report(e); }
		}

		void LateUpdate()
		{
			RGui.EnforceCursor();
		}

		void OnGUI()
		{
			try
			{
				FrontEnd.OnGui(FrontEndSource.PluginObject);
			}
			catch (System.Exception e) { Report(e); }
		}

		void OnApplicationQuit()
		{
			RGui.SaveNow();
		}

		void Report(System.Exception e)
		{
			// Only the first exception is logged, so a fault that repeats every frame does not
			// flood the log.
			if (_errorReported)
				return;
			_errorReported = true;
			Log.LogError("[FrontEnd] Plugin object error: " + e);
		}
	}
}
