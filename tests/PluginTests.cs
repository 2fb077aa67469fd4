/*
 * Checks the plug-in both end to end and in pieces. It boots with default settings and runs a
 * second host process that reads an edited settings file. It also calls the pure helpers for
 * hotkeys, presets, price and time scaling, and levels in saves. RConfig entries are shared by
 * every test in the process, so tests that change them call Booted.Defaults again in a finally
 * block.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Components.Structs;
using ScriptableObjectDefinitions;
using UngodlyResearchMEC;
using UnityEngine;
using Xunit;

namespace UngodlyDNOResearch.Tests
{
    // Plug-in load, the settings file and the pure rules the research jobs rest on.
    public class PluginTests
    {
        [Fact]
        public void LoadBindsWritesPatchesAndStartsTheFrontEnd()
        {
            Booted.Defaults();
            // The boot must have written the settings file. It has to hold the section header, the
            // Menu Key default, the GUI Scale range note and the cost cap default of 50, which the
            // scaling test below runs into.
            string cfg = File.ReadAllText(Path.Combine(Booted.Folder, "BepInEx", "config", "com.jalvarix.ungodlydiplomacyresearch.cfg"));
            Assert.Contains("[1. General]", cfg);
            Assert.Contains("Menu Key = F9", cfg);
            Assert.Contains("## Min: 0.75 | Max: 2.5 | Default: 1", cfg);
            Assert.Contains("Max Cost Multiplier = 50", cfg);
            // Every patch target was found and applied, and the map hook landed on exactly one
            // site.
            Assert.Equal(0, RPatches.Failed);
            Assert.DoesNotContain(RPatches.Report, line => line.StartsWith("MISSING") || line.StartsWith("FAILED"));
            Assert.Equal(1, RPatches.MapHookSites);
            // The front end runs: its host object exists, its loop is installed and the watcher
            // coroutine is live.
            Assert.True(FrontEnd.HostAlive && FrontEnd.LoopInstalled && Timing.IsRunning(FrontEnd.WatcherHandle));
            Assert.Equal(1, Booted.LogCount("by JalvaRix (MelvaTec) loaded"));
        }

        // A separate process, since the plug-in binds its settings once per process: edited values are read back
        // clamped, Mod Enabled off keeps the game's own rules, and a change is saved on quit.
        [Fact]
        public void EditedSettingsFileIsReadAtLoadAndSavedOnQuit()
        {
            string folder = Booted.Folder + "-cfg";
            string config = Path.Combine(folder, "BepInEx", "config");
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
            Directory.CreateDirectory(config);
            string file = Path.Combine(config, "com.jalvarix.ungodlydiplomacyresearch.cfg");
            // GUI Scale 9 lies above the 2.5 maximum, so reading it back must clamp it. Mod
            // Enabled false keeps prices and times vanilla.
            File.WriteAllText(file, "[1. General]\nMod Enabled = false\nGUI Scale = 9\n");

            // Host.dll beside the test assembly runs the game host on the given folder, driven by
            // commands written to its standard input.
            ProcessStartInfo start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(System.AppContext.BaseDirectory, "Host.dll") + "\" \"" + folder + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
            };
            using (Process host = Process.Start(start))
            {
                host.StandardInput.Write("newgame " + Booted.Mission + "\nresearch 1\nwait 16\nshow\nkey F9\nscreen\nclick + in Popup Duration\nquit\n");
                // Closing standard input ends the script. Output is read to the end before
                // WaitForExit, so a full pipe cannot stall the host.
                host.StandardInput.Close();
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                // With the mod off, the first research keeps its 15 s and its 100 food, 50 wood
                // price, and shows no level tag.
                Assert.Contains("[1] Sharpened Blades | time 15 s | price food 100, wood 50 | Completed", output);
                // Carriage returns are dropped so the pattern holds on any platform. The label
                // after GUI Scale shows the clamped 2.5.
                Assert.Matches(@"label: GUI Scale[^\n]*\nlabel: 2\.5 ", output.Replace("\r", ""));
            }
            string saved = File.ReadAllText(file);
            Assert.Contains("GUI Scale = 2.5", saved);
            // One click took Popup Duration from its default 4 to 4.5, and quitting wrote both
            // values to the file.
            Assert.Contains("Popup Duration = 4.5", saved);
        }

        [Fact]
        public void HotkeyMatcherCountsTwinModifiersAsOne()
        {
            List<KeyCode> ctrl = new List<KeyCode> { KeyCode.LeftControl };
            HashSet<KeyCode> held = new HashSet<KeyCode> { KeyCode.M, KeyCode.RightControl };
            // The binding names LeftControl, yet holding RightControl satisfies it. Once no
            // Control key is held, the same press fails.
            Assert.True(HotkeyMatcher.Matches(KeyCode.M, ctrl, k => k == KeyCode.M, held.Contains));
            held.Remove(KeyCode.RightControl);
            Assert.False(HotkeyMatcher.Matches(KeyCode.M, ctrl, k => k == KeyCode.M, held.Contains));
            Assert.False(HotkeyMatcher.Matches(KeyCode.M, null, k => false, held.Contains));
            // AltGr as a modifier is met by the third event flag alone. Space is not a modifier
            // and never matches, even with every flag set.
            Assert.True(HotkeyMatcher.EventModifiersMatch(new List<KeyCode> { KeyCode.AltGr }, false, false, true, false));
            Assert.False(HotkeyMatcher.EventModifiersMatch(new List<KeyCode> { KeyCode.Space }, true, true, true, true));
        }

        [Fact]
        public void PresetsSetTheirBlockAndLeaveTheRest()
        {
            Booted.Defaults();
            try
            {
                RConfig.GuiScale.Value = 1.5f;
                // Preset 2 sets stacking to Linear at strength 1.5, and the cost block to
                // Polynomial with a cap of 200.
                RConfig.ApplyPreset(2);
                Assert.Equal(StackingMode.Linear, RConfig.StackMode.Value);
                Assert.Equal(1.5f, RConfig.StackStrength.Value);
                Assert.Equal(ScalingCurve.Polynomial, RConfig.CostCurve.Value);
                Assert.Equal(200f, RConfig.MaxCostMultiplier.Value);
                // Preset 0 changes stacking to Diminishing but keeps preset 2's cost cap of 200.
                // Preset 1 then sets the curve to Exponential and the damage cap to 500%. GUI
                // Scale is outside every preset and keeps 1.5 throughout.
                RConfig.ApplyPreset(0);
                Assert.Equal(StackingMode.Diminishing, RConfig.StackMode.Value);
                Assert.Equal(200f, RConfig.MaxCostMultiplier.Value);
                RConfig.ApplyPreset(1);
                Assert.Equal(ScalingCurve.Exponential, RConfig.CostCurve.Value);
                Assert.Equal(500, RConfig.MaxDamageBonusPct.Value);
                Assert.Equal(1.5f, RConfig.GuiScale.Value);
            }
            finally { Booted.Defaults(); }
        }

        private static ResearchEntry Entry(int food, int people, float seconds)
        {
            ResearchSetting setting = new ResearchSetting { id = 900, researchTime = seconds };
            setting.price.foodPrice = food;
            setting.price.peoplePrice = people;
            return new ResearchEntry { Id = 900, Base = setting, Categories = StackCategory.UnitOffense };
        }

        [Fact]
        public void ComputeScalesRepeatLevelsByCurveCapRoundingAndPopulationSwitch()
        {
            Booted.NewGame();
            try
            {
                ResearchEntry entry = Entry(100, 10, 60f);
                PriceBaseData price;
                float time;
                // Level 0 is the first research, so price and time come back unscaled.
                ResearchRuntime.Compute(entry, 0, out price, out time);
                Assert.Equal(100, price.foodPrice);
                Assert.Equal(60f, time);
                // Exponential 0.5 at level 2: x2.25; time Linear 0.25: x1.5; population stays.
                ResearchRuntime.Compute(entry, 2, out price, out time);
                Assert.Equal(225, price.foodPrice);
                Assert.Equal(10, price.peoplePrice);
                Assert.Equal(90f, time, 3);
                // Polynomial with growth 0.5 at level 3 gives 1 + 0.5 * 9 = 5.5, so food is 550.
                RConfig.CostCurve.Value = ScalingCurve.Polynomial;
                ResearchRuntime.Compute(entry, 3, out price, out time);
                Assert.Equal(550, price.foodPrice);
                RConfig.CostCurve.Value = ScalingCurve.Linear;
                RConfig.CostGrowth.Value = 0.37f;
                RConfig.PriceRoundingStep.Value = 10;
                RConfig.ScalePopulationCost.Value = true;
                // Linear 0.37 at level 1 gives x1.37: food becomes 137 and people, now scaled,
                // 13.7. Both land on the next step of 10 above, 140 and 20.
                ResearchRuntime.Compute(entry, 1, out price, out time);
                Assert.Equal(140, price.foodPrice);
                Assert.Equal(20, price.peoplePrice);
                RConfig.CostGrowth.Value = 5f;
                // Linear 5 at level 20 would be x101, but the multiplier is cut at the default cap
                // of 50, giving 5000.
                ResearchRuntime.Compute(entry, 20, out price, out time);
                Assert.Equal(5000, price.foodPrice);
                RConfig.ModEnabled.Value = false;
                ResearchRuntime.Compute(entry, 20, out price, out time);
                Assert.Equal(100, price.foodPrice);
            }
            finally { Booted.Defaults(); }
        }

        [Fact]
        public void LevelsRoundTripThroughRepeatedIdsAndOldSavesLoadAtLevelOne()
        {
            // Each id is written once, then once more for every level above 1. Id 7 at level 3
            // therefore adds two extra 7s after the list.
            int[] encoded = ResearchRuntime.EncodeLevels(new[] { 7, 12 }, id => id == 7 ? 3 : 1);
            Assert.Equal(new[] { 7, 12, 7, 7 }, encoded);
            // Save version 16 counts the copies back into levels. Version 15 comes before repeat
            // levels, so every id loads at level 1. A null list gives no levels.
            Dictionary<int, int> levels = ResearchRuntime.DecodeLevels(encoded, 16);
            Assert.Equal(3, levels[7]);
            Assert.Equal(1, levels[12]);
            Assert.True(ResearchRuntime.DecodeLevels(encoded, 15).Values.All(l => l == 1));
            Assert.Empty(ResearchRuntime.DecodeLevels(null, 16));
        }
    }
}
