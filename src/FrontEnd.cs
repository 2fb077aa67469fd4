using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UngodlyResearchMEC;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace UngodlyDNOResearch
{
    // The menu's front end. Three independent drivers call FrameUpdate, and only the first to see a new frame number runs it:
    //   1. the BepInEx plugin object's Update
    //   2. ResearchUiHost, a HideAndDontSave GameObject re-validated every frame and re-created if something destroyed it
    //   3. a PlayerLoop hook: a marker system appended at the end of Unity's Update phase, re-installed if the loop is rebuilt
    // So the menu keeps working when the plugin object stops receiving Update.
    // The hotkey is polled with Input.GetKeyDown on the driving frame, or read from IMGUI keyboard events when the Input class
    // is unavailable. The shortcut is a BepInEx KeyboardShortcut: a main key plus zero or more modifiers (opposite left/right
    // modifiers count as one).
    public static partial class FrontEnd
    {
        private static GameObject _hostObject;
        private static ResearchUiHost _host;

        private static int _lastFrame = -1;
        /// <summary>
        /// Set on every toggle and cleared only once the main key is released. This stops one press
        /// from toggling again on later frames or through the other path.
        /// </summary>
        private static bool _latched;
        private static bool _eventHeld;
        /// <summary>
        /// Indexed by the FrontEndSource value; SourceNames and SourceSeen use the same order.
        /// </summary>
        private static readonly int[] LastSourceFrame = { -1, -1, -1 };
        private static readonly int[] LastGuiFrame = { -1, -1 };
        private static readonly bool[] SourceSeen = new bool[3];
        private static readonly string[] SourceNames = { "BepInEx plugin object", "Ungodly Research UI host", "PlayerLoop hook" };
        private static bool _guiSeen;
        private static bool _stallReported;
        private static float _startTime;
        private static bool _inputErrorReported;
        private static bool _loopErrorReported;
        private static bool _hostErrorReported;
        public static string LastDetection = "none yet";
        // Handle of the MEC Pro watcher coroutine, restarted by Watchdogs when it stopped.
        public static CoroutineHandle WatcherHandle;
        // Counters shown in the driver status.
        public static int HostCreations;
        public static int HostReactivations;
        public static int LoopInstalls;
        public static bool LoopInstalled;
        public static int Detections;
        public static bool HostAlive { get { return _hostObject != null && _host != null && _hostObject.activeInHierarchy && _host.enabled; } }

        // Start-up: install the loop hook and create the UI host.
        public static void Initialize()
        {
            _startTime = Time.realtimeSinceStartup;
            EnsureLoopHook();
            EnsureHost("start-up");
        }

        // Recreate the UI host and reinstall the loop hook if needed.
        public static void Watchdog()
        {
            EnsureHost(null);
            EnsureLoopHook();
        }

        // One frame of front-end work, shared by all drivers; only the first driver to see a new frame number runs it.
        public static void FrameUpdate(FrontEndSource source)
        {
            int frame = Time.frameCount;
            int idx = (int)source;
            // Recorded before the per-frame check, so the driver status also counts drivers that
            // lost the race for the frame.
            LastSourceFrame[idx] = frame;
            if (!SourceSeen[idx])
            {
                SourceSeen[idx] = true;
                ResearchPlugin.Log.LogInfo("[FrontEnd] " + SourceNames[idx] + " is driving frame updates (frame " + frame + ").");
            }

            // Example: if the plugin object runs frame 500 first, the UI host and loop hook calls
            // for frame 500 return here.
            if (frame == _lastFrame) return;
            _lastFrame = frame;

            EnsureHost(null);
            PollHotkey(frame);
            RGui.Tick();

            // Runs every 60 frames, on whichever driver took that frame.
            if (frame % 60 == 0) Watchdogs(frame, source);
        }

        // The shortcut's modifier keys as a list
        private static List<KeyCode> ModifiersOf(KeyboardShortcut shortcut)
        {
            return new List<KeyCode>(shortcut.Modifiers);
        }

        private static bool SafeHeld(KeyCode key)
        {
            try { return Input.GetKey(key); }
            catch (Exception) { return false; }
        }

        private static bool SafeDown(KeyCode key)
        {
            try { return Input.GetKeyDown(key); }
            catch (Exception) { return false; }
        }

        private static void PollHotkey(int frame)
        {
            KeyboardShortcut shortcut = RConfig.MenuKey.Value;
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None) return;

            bool isHeld;
            bool isDown;
            try
            {
                isHeld = Input.GetKey(main);
                isDown = Input.GetKeyDown(main);
            }
            catch (Exception ex)
            {
                if (!_inputErrorReported)
                {
                    _inputErrorReported = true;
                    ResearchPlugin.Log.LogWarning("[Hotkey] Unity's Input class is unavailable (" + ex.Message + "); the menu key is read from IMGUI keyboard events instead.");
                }
                // The latch is left untouched, and the IMGUI path keeps reading the key.
                return;
            }

            // Released only when neither Input nor the IMGUI events still see the main key held.
            if (_latched && !isHeld && !_eventHeld) _latched = false;
            if (_latched || !isDown || !RGui.CanToggle) return;
            // Matches checks the main key's GetKeyDown again, this time through the exception-safe
            // wrapper.
            if (!HotkeyMatcher.Matches(main, ModifiersOf(shortcut), SafeDown, SafeHeld)) return;

            Trigger(shortcut, "Unity Input.GetKeyDown", frame);
        }

        // The shortcut arrives as IMGUI key events: KeyDown marks the main key held (so the polling path cannot re-toggle
        // while held), KeyUp releases the latch, and the modifiers are matched against the event's flags.
        private static void HandleKeyEvent(int frame)
        {
            Event ev = Event.current;
            if (ev == null || !ev.isKey) return;
            KeyboardShortcut shortcut = RConfig.MenuKey.Value;
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None || ev.keyCode != main) return;

            if (ev.type == EventType.KeyUp)
            {
                _eventHeld = false;
                if (!SafeHeld(main)) _latched = false;
                return;
            }
            if (ev.type != EventType.KeyDown) return; // IMGUI repeats KeyDown while the key is held; only the first one counts
            // Only the first KeyDown since the last KeyUp may toggle.
            bool firstContact = !_eventHeld;
            _eventHeld = true;
            if (!firstContact || _latched || !RGui.CanToggle) return;
            if (!HotkeyMatcher.EventModifiersMatch(ModifiersOf(shortcut), ev.control, ev.shift, ev.alt, ev.command)) return;

            Trigger(shortcut, "IMGUI keyboard event", frame);
        }

        private static void Trigger(KeyboardShortcut shortcut, string path, int frame)
        {
            // Latched before toggling, so neither path fires again until the key is released.
            _latched = true;
            Detections++;
            RGui.Toggle();
            LastDetection = shortcut + " via " + path + " at frame " + frame + " -> window " + (RGui.Open ? "opened" : "closed");
            ResearchPlugin.Log.LogInfo("[Hotkey] " + LastDetection);
        }

        // Re-check the loop hook, restart the MEC Pro watcher if it stopped, and report a stalled plugin object
        private static void Watchdogs(int frame, FrontEndSource source)
        {
            // When the loop hook itself is driving, it is already in the running loop, so the
            // check is skipped.
            if (source != FrontEndSource.PlayerLoop) EnsureLoopHook();

            try { if (!Timing.IsRunning(WatcherHandle)) { WatcherHandle = Timing.RunCoroutine(ResearchRuntime.WatchLoop(), Segment.RealtimeUpdate, ResearchRuntime.WatcherTag); ResearchPlugin.Log.LogWarning("[FrontEnd] The MEC Pro watcher was not running and has been restarted."); } }
            catch (Exception ex) { ResearchPlugin.Log.LogWarning("[FrontEnd] Could not restart the MEC Pro watcher: " + ex.Message); }
            float elapsed = Time.realtimeSinceStartup - _startTime;

            // Example: the plugin object was last seen at frame 1000. Frames 1080 and 1120 don't
            // qualify (80 frames elapsed; 1120 is not a multiple of 60), so the warning comes at
            // frame 1140. Both warnings share one flag, so at most one is ever logged.
            if (!_stallReported && SourceSeen[(int)FrontEndSource.PluginObject] && frame - LastSourceFrame[(int)FrontEndSource.PluginObject] > 120)
            {
                _stallReported = true;
                ResearchPlugin.Log.LogWarning("[FrontEnd] The BepInEx plugin object stopped receiving Update. The UI host and the PlayerLoop hook keep the menu working.");
            }
            // Measured in real seconds since Initialize.
            if (!_stallReported && !SourceSeen[(int)FrontEndSource.PluginObject] && elapsed > 20f)
            {
                _stallReported = true;
                ResearchPlugin.Log.LogWarning("[FrontEnd] The BepInEx plugin object never received Update. The UI host and the PlayerLoop hook keep the menu working.");
            }
        }

        // Create the front-end GameObject, or restore it if the game disabled or destroyed it.
        public static void EnsureHost(string reason)
        {
            try
            {
                // Unity's null check also treats destroyed objects as null.
                if (_hostObject != null && _host != null)
                {
                    if (!_hostObject.activeSelf) { _hostObject.SetActive(true); HostReactivations++; }
                    if (!_host.enabled) { _host.enabled = true; HostReactivations++; }
                    return;
                }
                // The object survived but the component is gone, so the whole object is rebuilt.
                // Destroy takes effect at the end of the frame.
                if (_hostObject != null) UnityEngine.Object.Destroy(_hostObject);

                // Read before the increment, so only the first creation logs as start-up.
                bool recreation = HostCreations > 0;
                _hostObject = new GameObject("UngodlyDiplomacyResearch_UI");
                // Hidden from the hierarchy and left out of scene saves. DontDestroyOnLoad keeps
                // it across scene loads.
                _hostObject.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(_hostObject);
                _host = _hostObject.AddComponent<ResearchUiHost>();
                HostCreations++;

                if (recreation)
                    ResearchPlugin.Log.LogWarning("[FrontEnd] The UI host was destroyed by something in the game; re-created (creation #" + HostCreations + ").");
                else
                    ResearchPlugin.Log.LogInfo("[FrontEnd] UI host '" + _hostObject.name + "' created (" + (reason ?? "watchdog") + ").");
            }
            catch (Exception ex)
            {
                if (!_hostErrorReported)
                {
                    _hostErrorReported = true;
                    ResearchPlugin.Log.LogError("[FrontEnd] Could not create the UI host: " + ex);
                }
            }
        }

        // ---------- third driver: PlayerLoop hook ----------

        // One persistent delegate, so every install uses the same instance.
        private static readonly PlayerLoopSystem.UpdateFunction LoopDelegate = new PlayerLoopSystem.UpdateFunction(LoopTick);

        // Appends the marker system to the end of Unity's Update phase, unless the current loop already contains it.
        public static void EnsureLoopHook()
        {
            try
            {
                PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
                // The search is recursive, so a marker anywhere in the loop prevents a second
                // insert.
                if (ContainsMarker(root)) { LoopInstalled = true; return; }
                LoopInstalled = false;
                PlayerLoopSystem[] subsystems = root.subSystemList;
                // Without subsystems, or without an Update phase, LoopInstalled stays false and
                // the next watchdog tries again.
                if (subsystems == null) return;
                for (int i = 0; i < subsystems.Length; i++)
                {
                    if (subsystems[i].type != typeof(Update)) continue;
                    // PlayerLoopSystem is a struct: the array element is changed in place, and the
                    // root copy only takes effect through SetPlayerLoop.
                    PlayerLoopSystem[] old = subsystems[i].subSystemList ?? new PlayerLoopSystem[0];
                    PlayerLoopSystem[] grown = new PlayerLoopSystem[old.Length + 1];
                    Array.Copy(old, grown, old.Length);
                    grown[old.Length] = new PlayerLoopSystem { type = typeof(UngodlyResearchLoopMarker), updateDelegate = LoopDelegate };
                    subsystems[i].subSystemList = grown;
                    root.subSystemList = subsystems;
                    PlayerLoop.SetPlayerLoop(root);
                    LoopInstalled = true;
                    LoopInstalls++;
                    ResearchPlugin.Log.LogInfo(LoopInstalls == 1
                        ? "[FrontEnd] PlayerLoop hook installed at the end of Unity's Update phase."
                        : "[FrontEnd] PlayerLoop hook re-installed after the player loop was rebuilt (install #" + LoopInstalls + ").");
                    return;
                }
            }
            catch (Exception ex)
            {
                if (!_loopErrorReported)
                {
                    _loopErrorReported = true;
                    ResearchPlugin.Log.LogWarning("[FrontEnd] Could not install the PlayerLoop hook: " + ex.Message);
                }
            }
        }

        private static bool ContainsMarker(PlayerLoopSystem system)
        {
            if (system.type == typeof(UngodlyResearchLoopMarker)) return true;
            PlayerLoopSystem[] children = system.subSystemList;
            if (children == null) return false;
            for (int i = 0; i < children.Length; i++) if (ContainsMarker(children[i])) return true;
            return false;
        }

        /// <summary>
        /// Shares its error flag with the installer, so only the first loop error of either kind is
        /// logged.
        /// </summary>
        private static void LoopTick()
        {
            try { FrameUpdate(FrontEndSource.PlayerLoop); }
            catch (Exception ex)
            {
                if (!_loopErrorReported)
                {
                    _loopErrorReported = true;
                    ResearchPlugin.Log.LogError("[FrontEnd] PlayerLoop hook error: " + ex);
                }
            }
        }

        // MonoBehaviour for native helper coroutines: the UI host while it is alive, otherwise the plugin object.
        public static MonoBehaviour CoroutineRunner
        {
            get
            {
                // A destroyed host is re-created before the code falls back to the plugin object.
                EnsureHost(null);
                return HostAlive ? (MonoBehaviour)_host : ResearchPlugin.Instance;
            }
        }

        public static string DriverStatus
        {
            get
            {
                int frame = Time.frameCount;
                return Driver(FrontEndSource.PluginObject, frame) + " | " + Driver(FrontEndSource.UiHost, frame) + " | " + Driver(FrontEndSource.PlayerLoop, frame)
                    + " | UI host created " + HostCreations + "x, re-enabled " + HostReactivations + "x | PlayerLoop hook " + (LoopInstalled ? "installed" : "missing");
            }
        }

        private static string Driver(FrontEndSource source, int frame)
        {
            int idx = (int)source;
            // Example: at frame 50 a driver last seen at frame 48 is running; one last seen at 47
            // is stopped.
            bool active = SourceSeen[idx] && frame - LastSourceFrame[idx] <= 2;
            return SourceNames[idx] + ": " + (active ? "running" : SourceSeen[idx] ? "stopped" : "not seen");
        }
    }
}
