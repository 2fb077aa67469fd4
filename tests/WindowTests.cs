/*
 * Drives the settings window through the console host as a player would, with keys, clicks, mouse
 * moves and drags. It reads the last drawn IMGUI pass as label and button lines. Covered here are
 * the menu key and its rebinding, edits across tabs, revert, reset and presets, the Levels and
 * Status tabs, cursor and camera handling while the window is open, and the level-up popup. Tests
 * that change settings end with Restore, so the next one starts from defaults and a matching file.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace UngodlyDNOResearch.Tests
{
    // The settings window driven through the host like a player: keys, clicks, mouse, and what the screen shows.
    public class WindowTests
    {
        /// <summary>
        /// The window title as the screen lists it. Its presence tells whether the window is open.
        /// </summary>
        private const string Title = "label: Ungodly Diplomacy Research  v1.2.0";
        private static readonly string Cfg = Path.Combine(Booted.Folder, "BepInEx", "config", "com.jalvarix.ungodlydiplomacyresearch.cfg");

        // The last IMGUI pass without the alpha notes.
        private static List<string> Screen()
        {
            // A fading line carries an alpha note after two spaces. Cutting the note lets that
            // line match its plain text.
            return Booted.Run("screen").ConvertAll(l => l.Contains("  (alpha ") ? l.Substring(0, l.IndexOf("  (alpha ")) : l);
        }

        // Settings and the .cfg back at their defaults.
        private static void Restore()
        {
            Booted.Defaults();
            // Saving as well makes the file on disk hold the defaults rather than the last test's
            // edits.
            RConfig.File.Save();
        }

        [Fact]
        public void MenuKeyTogglesOncePerPressWithInputOnAndOff()
        {
            Booted.NewGame();
            try
            {
                // The same open and close pair runs with input on and then off. The finally block
                // turns input back on for later tests.
                foreach (string input in new[] { "input on", "input off" })
                {
                    Booted.Run(input, "key F9");
                    Assert.Contains(Title, Screen());
                    Booted.Run("key F9");
                    Assert.DoesNotContain(Title, Screen());
                }
            }
            finally { Booted.Run("input on"); }
        }

        [Fact]
        public void ShortcutReboundInTheWindowToggles()
        {
            Booted.NewGame();
            try
            {
                // Clicking the Menu Key button starts capture and Escape cancels it, so F9 stays
                // bound.
                Booted.Run("key F9", "click General", "click F9 in Menu Key", "key Escape");
                Assert.Contains("button: F9", Screen());
                Booted.Run("click F9 in Menu Key", "key M + LeftControl");
                // Captured, and the capturing press did not close the window.
                Assert.Contains("button: Close  (M + LeftControl)", Screen());
                // Ten frames pass before the new binding is pressed to close the window.
                Booted.Run("frames 10", "key M + LeftControl");
                Assert.DoesNotContain(Title, Screen());
                // F9 no longer opens the window, nor does M alone. M with RightControl does,
                // because twin modifiers count as one.
                Booted.Run("key F9", "key M");
                Assert.DoesNotContain(Title, Screen());
                Booted.Run("key M + RightControl");
                Assert.Contains(Title, Screen());
            }
            finally { Restore(); }
        }

        [Fact]
        public void ClicksChangeEntriesAndClosingWritesTheCfg()
        {
            Booted.NewGame();
            try
            {
                // The file is deleted so that its return shows when the window writes it.
                File.Delete(Cfg);
                // ON in Level-Up Popups turns them off, + takes Popup Duration from 4 to 4.5, and
                // < steps Stacking Mode from Linear to Compounding. The entries change at once,
                // but nothing is written to the file until Close.
                Booted.Run("key F9", "click General", "click ON in Level-Up Popups", "click + in Popup Duration", "click Stacking", "click < in Stacking Mode");
                Assert.False(RConfig.LevelUpToasts.Value);
                Assert.Equal(4.5f, RConfig.ToastDuration.Value);
                Assert.Equal(StackingMode.Compounding, RConfig.StackMode.Value);
                Assert.False(File.Exists(Cfg));
                Booted.Run("click Close  (F9)");
                string cfg = File.ReadAllText(Cfg);
                Assert.Contains("Level-Up Popups = false", cfg);
                Assert.Contains("Popup Duration = 4.5", cfg);
                Assert.Contains("Stacking Mode = Compounding", cfg);
            }
            finally { Restore(); }
        }

        [Fact]
        public void RevertGoesBackToTheOpenValuesAndResetOnlyToThisTabsDefaults()
        {
            Booted.NewGame();
            try
            {
                // Closing with F9 keeps 4.5, which becomes the starting value for the next
                // opening.
                Booted.Run("key F9", "click General", "click + in Popup Duration", "key F9");
                // After a second + and a strength +, Revert goes back to the values at opening:
                // 4.5 and 1.
                Booted.Run("key F9", "click + in Popup Duration", "click Stacking", "click + in Per-Level Strength", "click Revert my changes");
                Assert.Equal(4.5f, RConfig.ToastDuration.Value);
                Assert.Equal(1f, RConfig.StackStrength.Value);
                // Reset on General puts Popup Duration back to 4, but leaves the Stacking tab's
                // 1.05.
                Booted.Run("click + in Per-Level Strength", "click General", "click Reset this tab to defaults");
                Assert.Equal(4f, RConfig.ToastDuration.Value);
                Assert.Equal(1.05f, RConfig.StackStrength.Value);
            }
            finally { Restore(); }
        }

        [Fact]
        public void UngodlyPresetThenBalancedResetsOnlyItsTabs()
        {
            Booted.NewGame();
            try
            {
                // Ungodly sets the stacking, cost and cap blocks, here with a 2000% damage cap.
                Booted.Run("key F9", "click General", "click + in Popup Duration", "click Ungodly");
                Assert.Equal(1.5f, RConfig.StackStrength.Value);
                Assert.Equal(ScalingCurve.Polynomial, RConfig.CostCurve.Value);
                Assert.Equal(200f, RConfig.MaxCostMultiplier.Value);
                Assert.Equal(2000, RConfig.MaxDamageBonusPct.Value);
                // Balanced puts strength back to 1 and the cost cap to 50, while Popup Duration
                // keeps the 4.5 set on General.
                Booted.Run("click Balanced");
                Assert.Equal(1f, RConfig.StackStrength.Value);
                Assert.Equal(50f, RConfig.MaxCostMultiplier.Value);
                Assert.Equal(4.5f, RConfig.ToastDuration.Value);
            }
            finally { Restore(); }
        }

        [Fact]
        public void LevelsTabListsResearchAndStatusTabShowsCountersAndHarmony()
        {
            Booted.NewGame();
            // Counters are reset first, so the Status line counts only what happens below.
            Booted.Run("key F9", "click Status", "click Reset counters", "key F9");
            // Research 1 finishes just after its 15 s. Research 4 is started and then cancelled,
            // so it is never researched.
            Booted.Run("research 1", "wait 15.1", "research 4", "cancel", "key F9", "click Levels");
            List<string> levels = Screen();
            Assert.Contains("label: Sharpened Blades   (tier 1)", levels);
            Assert.Contains("label: Lv 1", levels);
            // At level 1 the next run costs x1.5, which is 150 food and 75 wood, and takes 18.75
            // s, shown as 0m 18s.
            Assert.Contains("label: Next level: 150 food, 75 wood  |  time 0m 18s", levels);
            Assert.Contains("label: Not researched yet. First research: 80 food, 40 gold  |  time 0m 20s", levels);
            // The filter button shows the current mode. Town Charter appears only after switching
            // to all research, and the last click switches back.
            Assert.DoesNotContain("label: Town Charter   (tier 3)", levels);
            Booted.Run("click Showing: stackable research only");
            Assert.Contains("label: Town Charter   (tier 3)", Screen());
            Booted.Run("click Showing: all research", "click Status");
            List<string> status = Screen();
            // One completed research with no repeat levels, one cancel, nothing reconciled, and
            // the cursor patch reported OK.
            Assert.Contains("label: 1 (0 repeat levels), cancels 1, reconciled 0", status);
            Assert.Contains("label: OK       GameCursorSystem.OnUpdate <- GameCursorPrefix", status);
            Booted.Run("click General", "key F9");
        }

        [Fact]
        public void OpenWindowKeepsCursorWheelAndPointerFromTheGame()
        {
            Booted.NewGame();
            Assert.Equal("cursor Confined visible, camera zoom 20, pointer over UI False", Booted.Run("mouse 1400 680", "cursor")[0]);
            // Over the open window the cursor is None, the pointer counts as over the UI, and the
            // wheel leaves zoom at 20. Away from the window, two notches take the zoom to 16.
            Assert.Equal("cursor None visible, camera zoom 20, pointer over UI True", Booted.Run("key F9", "wheel 2", "cursor")[0]);
            Assert.Equal("cursor None visible, camera zoom 16, pointer over UI False", Booted.Run("mouse 700 680", "wheel 2", "cursor")[0]);
            // Dragged by its header, the window comes under the mouse.
            Assert.Equal("cursor None visible, camera zoom 16, pointer over UI True", Booted.Run("drag -500 0", "frames 1", "cursor")[0]);
            Booted.Run("drag 500 0");
            // Close restores the state from before opening within its own frame, before the game's cursor system runs again.
            Assert.Equal("cursor Confined visible, camera zoom 16, pointer over UI False", Booted.Run("click Close  (F9)", "cursor")[0]);
        }

        [Fact]
        public void LevelUpToastAppearsFadesAndGoesAndOffMeansLogOnly()
        {
            const string Toast = "label: Sharpened Blades - Level 2";
            Booted.NewGame();
            try
            {
                // The second run takes 18.75 s, so it finishes within the 19 s wait and raises the
                // popup.
                Booted.Run("research 1", "wait 15.1", "research 1", "wait 19");
                Assert.Contains(Toast, Screen());
                // After five seconds the popup is fading and carries an alpha note. One second
                // more and it is gone.
                Booted.Run("wait 5");
                Assert.Contains(Booted.Run("screen"), l => l.StartsWith(Toast + "  (alpha "));
                Booted.Run("wait 1");
                Assert.DoesNotContain(Toast, Screen());
                int logged = Booted.LogCount("Sharpened Blades reached level 3");
                // With popups off, reaching level 3 is still logged exactly once, but nothing is
                // drawn.
                Booted.Run("key F9", "click General", "click ON in Level-Up Popups", "key F9", "research 1", "wait 25");
                Assert.Equal(logged + 1, Booted.LogCount("Sharpened Blades reached level 3"));
                Assert.DoesNotContain("label: Sharpened Blades - Level 3", Screen());
            }
            finally { Restore(); }
        }
    }
}
