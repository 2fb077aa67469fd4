/*
 * Drives the booted game with scripted commands to check the research mod beside the companion AI:
 * member detection, cursor hand-over, coroutine redirection to MEC, the no-teleport speed cap, the
 * watcher, the fallback menu host and the error-burst fallback. Each test starts from
 * Booted.NewGame and reads back the lines that Booted.Run returns. Counters and settings are
 * static and outlive a test, so counts are compared as differences and changed settings are reset
 * in finally blocks.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Xunit;

namespace UngodlyDNOResearch.Tests
{
    // The companion AI plug-in, game coroutines on MEC, the watcher and the front-end drivers.
    public class CompanionTests
    {
        [Fact]
        public void DetectReportsTheCompanionsMembers()
        {
            // The log must hold exactly one such line, so the members were reported once and not
            // repeated.
            Assert.Equal(1, Booted.LogCount("[Compat] Ungodly Diplomacy AI members: GUI state OK, saved cursor OK, MEC redirect flag OK, no-teleport guard OK."));
            Assert.True(AiBridge.Present);
            Assert.Equal("3.1.0", AiBridge.AiVersion);
        }

        [Fact]
        public void ClosingHandsThePreOpenCursorToTheOpenAiWindow()
        {
            Booted.NewGame();
            try
            {
                // AI window first: this window's pre-open state is what the AI saved, and it goes back there.
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
                // F9 toggles this mod's menu, so this pair opens and closes it while the AI window
                // stays open.
                Booted.Run("ai open", "key F9", "key F9");
                AssertAiSaved(CursorLockMode.Locked, false);
                // AI window opened over this one saved the freed cursor; closing this one hands it the game's state.
                Booted.Run("ai close", "key F9", "ai open", "key F9");
                AssertAiSaved(CursorLockMode.Confined, true);
            }
            finally { Booted.Run("ai close"); }
        }

        private static void AssertAiSaved(CursorLockMode lockMode, bool visible)
        {
            Assert.True(AiBridge.TryGetSavedCursor(out CursorLockMode savedLock, out bool savedVisible));
            // Comparing one tuple reports both saved values together when either one differs.
            Assert.Equal((lockMode, visible), (savedLock, savedVisible));
        }

        [Fact]
        public void GameCoroutinesRunOnMecWithUnityTimingUnlessTheAiRedirectsThem()
        {
            int before = RStats.CrRedirected;
            List<(string, float)> onMec = Fanfare();
            // The four game coroutines of one fanfare went through the redirect, and none of them
            // still runs on MEC once the fanfare is over.
            Assert.Equal(4, RStats.CrRedirected - before);
            Assert.Equal(0, MecBridge.Running);
            try
            {
                // With the AI redirecting, MecBridge.Active must be off, and the redirect count
                // must not move while the same fanfare plays.
                Booted.Run("ai mec on", "wait 0.5");
                Assert.False(MecBridge.Active);
                before = RStats.CrRedirected;
                List<(string, float)> stock = Fanfare();
                Assert.Equal(before, RStats.CrRedirected);
                // Both stops honoured: nothing of glow or banner runs after the fanfare ends.
                Assert.EndsWith("fanfare ends, glow and banner stopped", stock[stock.Count - 1].Item1);
                // Both logs list the same steps in the same order. Only their times, each measured
                // from that run's fanfare start, may drift apart, by up to 0.07 s.
                Assert.Equal(stock.ConvertAll(e => e.Item1), onMec.ConvertAll(e => e.Item1));
                for (int i = 0; i < stock.Count; i++) Assert.InRange(onMec[i].Item2 - stock[i].Item2, -0.07f, 0.07f); // a few frames
            }
            finally { Booted.Run("ai mec off", "wait 0.5"); }
        }

        // The coroutine log of one completed Drill Sergeants, with times from the fanfare's start.
        private static List<(string, float)> Fanfare()
        {
            Booted.NewGame();
            List<string> shown = Booted.Run("research 4", "wait 12", "show");
            List<(string, float)> log = new List<(string, float)>();
            // Collects the indented lines after the Coroutines: heading. A line such as "1.25s
            // fanfare starts" splits at its first "s " into the time 1.25 and the text. The time
            // is parsed with the invariant culture, so a decimal point reads the same under any
            // locale.
            for (int i = shown.IndexOf("Coroutines:") + 1; shown[i].StartsWith("  "); i++)
            {
                string[] parts = shown[i].Trim().Split("s ", 2);
                log.Add((parts[1], float.Parse(parts[0], CultureInfo.InvariantCulture)));
            }
            float start = log.Find(e => e.Item1.EndsWith("fanfare starts")).Item2;
            return log.ConvertAll(e => (e.Item1, e.Item2 - start));
        }

        [Fact]
        public void AiNoTeleportGuardCapsStackedMoveSpeed()
        {
            Booted.NewGame();
            try
            {
                // The raised stacking and the shortened base time feed four rounds of research 4,
                // which bring the spearman's speed bonus up to the +100% cap.
                RConfig.StackStrength.Value = 3f;
                RConfig.BaseTimeMultiplier.Value = 0.1f;
                Booted.Run("wait 1");
                for (int i = 0; i < 4; i++) Booted.Run("research 4", "wait 3");
                Assert.Equal("7", SpearmanSpeed()); // 3.5 at +100%, Max Move Speed Bonus %
                // Tolerance 2 lowers the cap to +80%, so the speed becomes 3.5 × 1.8 = 6.3.
                Booted.Run("ai guard on", "ai tolerance 2", "wait 1");
                Assert.Equal("6.3", SpearmanSpeed()); // +80% = 0.9 x 2 - 1
                RConfig.RespectAiNoTeleport.Value = false;
                Booted.Run("wait 1");
                Assert.Equal("7", SpearmanSpeed()); // the guard ignored: only Max Move Speed Bonus % caps
            }
            finally
            {
                Booted.Run("ai guard off", "ai tolerance 6");
                Booted.Defaults();
            }
        }

        /// <summary>
        /// Returns the text between "move speed " (11 characters) and the next comma on the
        /// spearman's show line: "move speed 6.3, ..." gives "6.3". Callers compare it as printed,
        /// so they expect "7" and not "7.0".
        /// </summary>
        private static string SpearmanSpeed()
        {
            string line = Booted.Run("show").Find(l => l.StartsWith("  Spearman (1):"));
            int at = line.IndexOf("move speed ") + 11;
            return line.Substring(at, line.IndexOf(',', at) - at);
        }

        [Fact]
        public void WatcherRecreatesTheUiHostAndReinstallsTheLoopHook()
        {
            Booted.NewGame();
            // Each counter must rise by exactly one, since the host is destroyed once and the loop
            // is reset once. The same expected numbers appear in the log lines checked below.
            int hosts = FrontEnd.HostCreations + 1, loops = FrontEnd.LoopInstalls + 1;
            Booted.Run("destroy UngodlyDiplomacyResearch_UI", "playerloop reset", "wait 1");
            Assert.Equal(hosts, FrontEnd.HostCreations);
            Assert.Equal(loops, FrontEnd.LoopInstalls);
            Assert.NotNull(GameObject.Find("UngodlyDiplomacyResearch_UI"));
            Assert.Equal(1, Booted.LogCount("The UI host was destroyed by something in the game; re-created (creation #" + hosts + ")."));
            Assert.Equal(1, Booted.LogCount("PlayerLoop hook re-installed after the player loop was rebuilt (install #" + loops + ")."));
        }

        [Fact]
        public void MenuKeepsWorkingFromTheUiHostWhenThePluginObjectStops()
        {
            Booted.NewGame();
            GameObject plugin = GameObject.Find(ResearchPlugin.PluginName);
            try
            {
                Booted.Run("deactivate " + ResearchPlugin.PluginName, "wait 5", "key F9");
                Assert.True(RGui.Open);
                Assert.Empty(Booted.Run("click Status", "key F9")); // drawn by the UI host alone
                Assert.False(RGui.Open);
                Assert.Equal(1, Booted.LogCount("The BepInEx plugin object stopped receiving Update."));
            }
            finally
            {
                plugin.SetActive(true);
                Booted.Defaults();
            }
        }

        [Fact]
        public void ErrorBurstFallsBackToVanillaRulesUntilFaultsAreCleared()
        {
            Booted.NewGame();
            try
            {
                Booted.Run("research 4", "wait 11");
                // The scaled price for level 1 to 2 is 1.5 times the vanilla 120 food and 20 gold
                // checked further down.
                const string scaled = "price food 180, gold 30";
                Assert.Contains(Booted.Run("show"), l => l.Contains("Drill Sergeants  [Lv 1 -> 2]") && l.Contains(scaled));
                // A stuck game job makes the engine's every frame fail: about 30 errors per 0.5 s check.
                RConfig.ErrorFallbackThreshold.Value = 60;
                // About 30 errors per check stays under a threshold of 60, so there is no
                // fallback. With the threshold at 25, the next check exceeds it and the runtime
                // faults.
                Booted.Run("jobfault on", "wait 1");
                Assert.False(ResearchRuntime.Faulted);
                RConfig.ErrorFallbackThreshold.Value = 25;
                Booted.Run("wait 1");
                Assert.True(ResearchRuntime.Faulted);
                Booted.Run("jobfault off", "wait 1");
                // With the job fault gone, the vanilla price still shows, because the fallback
                // lasts until the faults are cleared from the menu.
                Assert.Contains(Booted.Run("show"), l => l.StartsWith("  [4] Drill Sergeants |") && l.Contains("price food 120, gold 20"));
                // Opens the menu, presses Status and then Clear faults, and closes the menu again.
                Booted.Run("key F9", "click Status", "click Clear faults", "key F9", "wait 1");
                Assert.False(ResearchRuntime.Faulted);
                Assert.Contains(Booted.Run("show"), l => l.Contains("Drill Sergeants  [Lv 1 -> 2]") && l.Contains(scaled));
            }
            finally { Booted.Run("jobfault off"); Booted.Defaults(); }
        }
    }
}
