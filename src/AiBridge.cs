/*
 * Looks up another BepInEx plugin by its GUID and reaches its GUI, runtime and config members by
 * reflection, caching each one that resolves. Detect must run first: until it succeeds, Present
 * stays false and every other call returns a default. Poll copies the plugin's redirect flag,
 * guard flag and tolerance into the public static fields. MoveSpeedGuardCap is derived from those
 * fields, and the cursor methods read and write the plugin's saved cursor state. Each member is
 * resolved on its own, so a missing one only disables the features that depend on it.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace UngodlyDNOResearch
{
    public static class AiBridge
    {
        public const string AiGuid = "com.jalvarix.ungodlydiplomacyai";

        /// <summary>
        /// Set only after the plugin's assembly has been reached, even if none of its members
        /// resolve.
        /// </summary>
        public static bool   Present;
        public static bool   MecRedirectActive;
        public static bool   GuardActive;
        /// <summary>
        /// Starts at 6 and keeps its last value whenever the plugin's tolerance entry cannot be
        /// read.
        /// </summary>
        public static float  GuardTolerance = 6f;
        public static string AiVersion = "";
        public static string Resolved  = "not installed";

        private static PropertyInfo _guiOpen;
        private static FieldInfo    _savedLock;
        private static FieldInfo    _savedVisible;
        private static FieldInfo    _mecActive;
        private static FieldInfo    _guardActive;
        private static FieldInfo    _tolerance;

        public static void Detect()
        {
            try
            {
                PluginInfo info;
                // Returning here leaves Present false and Resolved at "not installed".
                if (!Chainloader.PluginInfos.TryGetValue(AiGuid, out info) || info == null || info.Instance == null)
                    return;
                var asm = info.Instance.GetType().Assembly;
                AiVersion = info.Metadata.Version.ToString();

                var gui = asm.GetType("UngodlyDNO.UngodlyGui");
                var rt  = asm.GetType("UngodlyDNO.UngodlyRuntime");
                var cfg = asm.GetType("UngodlyDNO.UngodlyConfig");
                const BindingFlags pub = BindingFlags.Public | BindingFlags.Static;
                const BindingFlags nonPub = BindingFlags.NonPublic | BindingFlags.Static;

                if (gui != null)
                {
                    _guiOpen      = gui.GetProperty("Open", pub);
                    _savedLock    = gui.GetField("_savedLock", nonPub);
                    _savedVisible = gui.GetField("_savedVisible", nonPub);
                }
                if (rt != null)
                {
                    _mecActive   = rt.GetField("MecActive", pub);
                    _guardActive = rt.GetField("GuardActive", pub);
                }
                if (cfg != null)
                    _tolerance = cfg.GetField("NoTeleportTolerance", pub);

                // Present becomes true even if every lookup failed, so Resolved is the place to
                // see which members are usable.
                Present = true;
                // Name what resolved rather than promising.  A renamed member is a
                // quiet degradation — MecActive gone must not masquerade as "off".
                Resolved = "GUI state " + Yes(_guiOpen != null)
                    + ", saved cursor " + Yes(_savedLock != null && _savedVisible != null)
                    + ", MEC redirect flag " + Yes(_mecActive != null)
                    + ", no-teleport guard " + Yes(_guardActive != null && _tolerance != null);
                // Seeds the guard and redirect fields right away; whether anything changed does
                // not matter on the first read.
                Poll();
                ResearchPlugin.Log.LogInfo("[Compat] Ungodly Diplomacy AI members: " + Resolved + ".");
            }
            catch (Exception ex)
            {
                ResearchPlugin.Log.LogWarning("[Compat] Ungodly Diplomacy AI was found but could not be inspected: " + ex.Message);
            }
        }

        private static string Yes(bool ok) { return ok ? "OK" : "missing"; }

        // Re-read the coordination state.  Cheap enough to call every frame.
        // Returns true when the guard state or its tolerance changed.
        public static bool Poll()
        {
            if (!Present) return false;
            try
            {
                // A missing member reads as false. If a value cannot be cast, the catch below
                // returns false and reports no change.
                MecRedirectActive = _mecActive != null && (bool)_mecActive.GetValue(null);
                bool active = _guardActive != null && (bool)_guardActive.GetValue(null);
                float tol = GuardTolerance;
                if (_tolerance != null)
                {
                    // The config member is expected to hold a ConfigEntry<float>; anything else
                    // leaves tol at the previous tolerance.
                    var e = _tolerance.GetValue(null) as BepInEx.Configuration.ConfigEntry<float>;
                    if (e != null) tol = e.Value;
                }
                // Uses a small epsilon so float noise is not reported: a move from 6 to 6.00005 is
                // not a change, but 6 to 6.5 is.
                bool changed = active != GuardActive || Math.Abs(tol - GuardTolerance) > 0.0001f;
                GuardActive = active;
                GuardTolerance = tol;
                return changed;
            }
            catch (Exception) { return false; }
        }

        public static bool GuiOpen
        {
            get
            {
                // Reads as closed when the property is missing or cannot be read.
                try { return _guiOpen != null && (bool)_guiOpen.GetValue(null, null); }
                catch (Exception) { return false; }
            }
        }

        // --- Cursor hand-off -------------------------------------------------
        // AI's GUI keeps its own saved lock/visibility state for the cursor.
        // These read and write that saved state.

        public static bool TryGetSavedCursor(out CursorLockMode lockMode, out bool visible)
        {
            // Defaults are assigned first so the out values are defined on every false return.
            lockMode = CursorLockMode.None; visible = true;
            if (_savedLock == null || _savedVisible == null) return false;
            try
            {
                lockMode = (CursorLockMode)_savedLock.GetValue(null);
                visible = (bool)_savedVisible.GetValue(null);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static bool SetSavedCursor(CursorLockMode lockMode, bool visible)
        {
            // Both saved fields must exist, because the lock mode and visibility are only written
            // as a pair.
            if (_savedLock == null || _savedVisible == null) return false;
            try
            {
                _savedLock.SetValue(null, lockMode);
                _savedVisible.SetValue(null, visible);
                return true;
            }
            catch (Exception) { return false; }
        }

        public static double MoveSpeedGuardCap
        {
            // Cap derived from AI's no-teleport tolerance (0.9 × tolerance − 1).
            // Unlimited when AI is absent or its guard is off.
            get
            {
                // GuardActive comes from the last Poll, so the cap only tracks the plugin after
                // Poll runs.
                if (!Present || !GuardActive) return double.MaxValue;
                // For example, a tolerance of 6 gives 0.9 × 6 − 1 = 4.4. A tolerance of 1 gives
                // −0.1, which is clamped to 0.
                return Math.Max(0.0, 0.9 * GuardTolerance - 1.0);
            }
        }
    }
}
