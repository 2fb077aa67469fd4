/*
 * Plays a mission through the console host with Booted.Run and reads the lines that the show
 * command prints. It checks repeat levels, scaled prices and times, stacked unit stats, and levels
 * kept in saves.
 */
using System.IO;
using System.Linq;
using GameStandIn;
using Xunit;

namespace UngodlyDNOResearch.Tests
{
    // A mission played through the console host: repeat levels, scaled prices in the game's UI, stacked stats, saves.
    public class SessionTests
    {
        private static string Line(string start)
        {
            // First throws when no shown line starts with the prefix, so a missing row fails the
            // test.
            return Booted.Run("show").First(l => l.StartsWith(start));
        }

        [Fact]
        public void RepeatedResearchLevelsUpScalesAndStacks()
        {
            Booted.NewGame();
            int cancels = RStats.Cancels;
            Booted.Run("research 2", "cancel");
            Assert.Equal(cancels + 1, RStats.Cancels);

            // Each wait outlasts its research: 15 s for the first run and 18.75 s for the second.
            Booted.Run("research 1", "wait 16", "research 1", "wait 20");
            Assert.Equal(2, ResearchRuntime.Session.LevelOf(1));
            // At level 2 the next run costs x2.25, so food is 225, and takes x1.5, so time is 22.5
            // s.
            Assert.Equal("  [1] Sharpened Blades  [Lv 2 -> 3] | time 22.5 s | price food 225, wood 115 | Appropriate"
                + " | hint: Ungodly Research: level 2 (no level limit) - Effects x2.00 now, x3.00 next", Line("  [1]"));
            // Base damage 10 with +15% for each of two levels gives 13.
            Assert.StartsWith("  Spearman (1): attack interval 1, damage 13,", Line("  Spearman"));
            // Research 2 can stack but is not done yet, so it shows Lv 0. Research 6 carries no
            // level tag at all.
            Assert.Contains("[Lv 0]", Line("  [2]"));
            Assert.DoesNotContain("[Lv", Line("  [6]"));

            Booted.Run("research 1", "frames 2");
            Assert.StartsWith("Current: Sharpened Blades (22.5 s)  [Lv 3] at", Line("Current:"));
        }

        [Fact]
        public void SavedLevelsComeBackAndOldSavesLoadAtLevelOne()
        {
            Booted.NewGame();
            string save = Path.Combine(Booted.Folder, "level2.json");
            Booted.Run("research 1", "wait 16", "research 1", "wait 20", "save " + save);
            Booted.NewGame();
            // A new game clears the session, so the level read after loading must come from the
            // save.
            Assert.Equal(0, ResearchRuntime.Session.LevelOf(1));

            Assert.Contains("loaded " + save + " (save version 17)", Booted.Run("load " + save));
            Assert.Equal(2, ResearchRuntime.Session.LevelOf(1));
            Assert.StartsWith("  Spearman (1): attack interval 1, damage 13,", Line("  Spearman"));

            string old = Path.Combine(Booted.Folder, "version15.json");
            // With saveVersion set to 15, the host loads the file as coming from before repeat
            // levels, so research 1 returns at level 1.
            File.WriteAllText(old, File.ReadAllText(save).Replace("\"saveVersion\": 17", "\"saveVersion\": 15"));
            Booted.Run("load " + old);
            Assert.Equal(15, ResearchRuntime.Session.SaveVersion);
            Assert.Equal(1, ResearchRuntime.Session.LevelOf(1));
            Assert.Contains("[Lv 1 -> 2]", Line("  [1]"));
        }
    }
}
