// Stand-in for the companion AI plug-in: only the state the research plug-in reads by reflection
// (its window's open flag and saved cursor, its coroutine-redirect and no-teleport guard flags,
// and its no-teleport tolerance setting), which the host drives directly.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace UngodlyDNO
{
    [BepInPlugin("com.jalvarix.ungodlydiplomacyai", "Ungodly Diplomacy AI", "3.1.0")]
    public sealed class UngodlyAiPlugin : BaseUnityPlugin
    {
        void Awake()
        {
            UngodlyConfig.NoTeleportTolerance = Config.Bind("AI", "No Teleport Tolerance", 6f,
                new ConfigDescription("Speed multiple above which an AI unit move counts as a teleport.",
                    new AcceptableValueRange<float>(1f, 20f)));
            Logger.LogInfo("Ungodly Diplomacy AI 3.1.0 loaded.");
        }

        // Its window keeps the cursor free while open, over the game's cursor system.
        void LateUpdate()
        {
            if (!UngodlyGui.Open) return;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
    }

    public static class UngodlyConfig
    {
        public static ConfigEntry<float> NoTeleportTolerance;
    }

    public static class UngodlyRuntime
    {
        public static bool MecActive;
        public static bool GuardActive;
    }

    public static class UngodlyGui
    {
        private static CursorLockMode _savedLock;
        private static bool _savedVisible = true;

        public static bool Open { get; private set; }

        // Opening saves the cursor state and frees the cursor; closing restores what was saved.
        public static void SetOpen(bool open)
        {
            if (open == Open) return;
            Open = open;
            if (open)
            {
                _savedLock = Cursor.lockState;
                _savedVisible = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                Cursor.lockState = _savedLock;
                Cursor.visible = _savedVisible;
            }
        }
    }
}
