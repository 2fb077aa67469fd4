/*
 * Writes repeat levels straight into the session and reads back the stats the planner puts into
 * the game world. It covers each stacking mode, the caps, the structures switch and research the
 * player never completed. Later levels weigh 1.01 and the first weighs 1, so three levels count as
 * 1 + 1.01 + 1.01 = 3.02.
 */
using System;
using GameStandIn;
using Xunit;

namespace UngodlyDNOResearch.Tests
{
    // Level 3 research 1 also gives mastery level 2 (150 XP), so strength is 1.01 (+1% potency).
    public class StackingTests
    {
        private static float Stat(int objectId, string stat) => GameWorld.Research.ObjectStats[objectId][stat];

        internal static void SetLevel(int id, int level)
        {
            // Marking the levels dirty and then running three frames gives the planner the new
            // level before any stat is read.
            ResearchRuntime.Session.Levels[id] = level;
            ResearchRuntime.MarkLevelsDirty();
            Booted.Run("frames 3");
        }

        private static void Set<T>(BepInEx.Configuration.ConfigEntry<T> entry, T value)
        {
            // Thirty frames pass after a settings change before the next stat is read.
            entry.Value = value;
            Booted.Run("frames 30");
        }

        [Fact]
        public void LevelThreeStacksInEachModeAndModOffRestoresVanilla()
        {
            Booted.NewGame();
            Booted.Run("research 1", "wait 16");
            try
            {
                SetLevel(1, 3);
                // In Linear mode the weighted 3.02 levels take damage from 10 to 14.53 and the 1.2
                // s interval down to 0.898.
                Assert.Equal(10 * (1 + 0.15 * 3.02), Stat(1, "damage"), 3);
                Assert.Equal(1.2 - 0.1 * 3.02, Stat(1, "attack interval"), 3);
                Set(RConfig.StackMode, StackingMode.Diminishing);
                // Diminishing adds another factor of 0.85 for each later level, on top of the 1.01
                // strength.
                Assert.Equal(10 * (1 + 0.15 * (1 + 1.01 * 0.85 + 1.01 * 0.85 * 0.85)), Stat(1, "damage"), 3);
                Set(RConfig.StackMode, StackingMode.Compounding);
                // Compounding raises 1.15 to the weighted 3.02, while the interval keeps its
                // linear value.
                Assert.Equal(10 * Math.Pow(1.15, 3.02), Stat(1, "damage"), 3);
                Assert.Equal(1.2 - 0.1 * 3.02, Stat(1, "attack interval"), 3);
                Set(RConfig.ModEnabled, false);
                // With the mod off, damage and interval go back to the single vanilla level, 11.5
                // and 1.1, and the planner writes no pairs.
                Assert.Equal(11.5, Stat(1, "damage"), 3);
                Assert.Equal(1.1, Stat(1, "attack interval"), 3);
                Assert.Equal(0, ResearchRuntime.PlannerForStatus.WrittenPairs);
            }
            finally { Booted.Defaults(); }
        }

        [Fact]
        public void CapsCutAndAreCounted()
        {
            Booted.NewGame();
            Booted.Run("research 1", "wait 16");
            try
            {
                SetLevel(1, 40);
                Assert.Equal(60, Stat(1, "damage"), 3);             // +500% at most
                Assert.Equal(0.36, Stat(1, "attack interval"), 3);  // 30% of the 1.2 s base at least
                // Damage and interval both hit their caps, so two values count as clamped and the
                // entry is flagged as capped.
                Assert.Equal(2, ResearchRuntime.PlannerForStatus.LastClamped);
                Assert.True(ResearchRuntime.Session.Entries[1].Capped);
                // A cap below the vanilla -0.1 s keeps the vanilla value rather than dropping under it.
                Set(RConfig.MinAttackIntervalPct, 100);
                Assert.Equal(1.1, Stat(1, "attack interval"), 3);
            }
            finally { Booted.Defaults(); }
        }

        [Fact]
        public void BuildingHealthStaysVanillaWhileStructuresIsOff()
        {
            Booted.NewGame();
            Booted.Run("research 3", "wait 26");
            try
            {
                SetLevel(3, 3);
                // While structures are off, health stays at the vanilla 1500, which is one +25% on
                // 1200.
                Assert.Equal(1500, Stat(100, "max health"), 3);
                // 225 XP: mastery level 3, +2% potency.
                Set(RConfig.RepeatStructures, true);
                // The weighted levels are 1 + 1.02 + 1.02 = 3.04, so health comes to about 2112.
                Assert.Equal(1200 * (1 + 0.25 * 3.04), Stat(100, "max health"), 2);
            }
            finally { Booted.Defaults(); }
        }

        [Fact]
        public void UngrantedResearchIsSkipped()
        {
            Booted.NewGame();
            // Research 4 was never completed, so the planner skips it: two skipped, none written,
            // and move speed keeps 3.5.
            SetLevel(4, 3);
            StackPlanner planner = ResearchRuntime.PlannerForStatus;
            Assert.Equal(2, planner.LastSkipped);
            Assert.Equal(0, planner.LastWritten);
            Assert.Equal(3.5, Stat(1, "move speed"), 3);
        }
    }
}
