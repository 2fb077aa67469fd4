// Stand-in for the BepInEx loader: plug-in attributes, BaseUnityPlugin, PluginInfo, game paths and
// the chainloader that finds [BepInPlugin] types, orders them by dependency and starts them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public static class Paths
    {
        public static string GameRootPath { get; set; } = Directory.GetCurrentDirectory();
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        // Runs inside AddComponent, before Awake, as the loader sets these up first.
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no [BepInPlugin] attribute.");
            PluginInfo info;
            if (!Bootstrap.Chainloader.PluginInfos.TryGetValue(meta.GUID, out info) || info.Instance != null)
                info = new PluginInfo { Metadata = meta };
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        // Starts every [BepInPlugin] type in the assemblies, each after the plug-ins it depends on.
        public static void Start(params Assembly[] assemblies)
        {
            // This stub scans only the assemblies passed to it, while BepInEx finds plug-ins in
            // its plugins folder itself. Its BepInDependency also has no minimum version, so no
            // version or incompatibility check takes place.
            var found = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToDictionary(t => t.GetCustomAttribute<BepInPlugin>().GUID);
            var seen = new HashSet<string>(PluginInfos.Keys);
            void Visit(string guid)
            {
                if (!found.TryGetValue(guid, out Type type) || !seen.Add(guid)) return;
                foreach (var dep in type.GetCustomAttributes<BepInDependency>()) Visit(dep.DependencyGUID);
                Load(type);
            }
            foreach (string guid in found.Keys) Visit(guid);
        }

        private static void Load(Type type)
        {
            var meta = type.GetCustomAttribute<BepInPlugin>();
            var missing = type.GetCustomAttributes<BepInDependency>().Where(d => d.Flags == BepInDependency.DependencyFlags.HardDependency
                && (!PluginInfos.TryGetValue(d.DependencyGUID, out var p) || p.Instance == null)).Select(d => d.DependencyGUID).ToList();
            if (missing.Count > 0)
            {
                Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "]: missing dependencies " + string.Join(", ", missing));
                return;
            }
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
            try
            {
                var go = new GameObject(meta.Name);
                UnityEngine.Object.DontDestroyOnLoad(go);
                go.AddComponent(type);
            }
            catch (Exception ex)
            {
                PluginInfos.Remove(meta.GUID);
                Log.LogError("Error loading [" + meta.Name + "]: " + (ex.InnerException ?? ex));
            }
        }
    }
}
