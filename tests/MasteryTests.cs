/*
 * Checks research mastery: how saved research levels become mastery XP, levels and capped bonuses,
 * and that the level-up and max-level events fire once each. It also checks the AdvancedLeveling
 * cost cap and that every LevelCurve formula grows and differs from the others. Tests set saved
 * levels through StackingTests.SetLevel and reset settings with Booted.Defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UngodlyDNOResearch.Leveling;
using Xunit;

namespace UngodlyDNOResearch.Tests
{
    public class MasteryTests
    {
        [Fact]
        public void SavedLevelsGiveLevelXpAndCappedBonuses()
        {
            Booted.NewGame();
            ResearchMastery m = ResearchRuntime.Session.Mastery;
            StackingTests.SetLevel(2, 3); // tier 1: 60 × (3 + 0.25 × 3) = 225 XP = 100 + 110 + 15
            Assert.Equal(3, m.CurrentLevel);
            Assert.Equal(15, m.CurrentExperience, 3);
            // Each level needs 1.1 times the one before: 100, 110, then 121 from level 3 to 4.
            Assert.Equal(121, m.RequiredExperience, 3);
            // Bonuses grow per level gained, so two levels give 2 × 2% speed and 2 × 1% discount.
            Assert.Equal(0.04, ResearchRuntime.MasterySpeedBonus, 6);
            Assert.Equal(0.02, ResearchRuntime.MasteryDiscount, 6);
            StackingTests.SetLevel(1, 60); // 20100 XP more than the 14863 that level 30 needs
            Assert.True(m.IsMaxLevel);
            Assert.Equal(30, m.CurrentLevel);
            // At the max, XP beyond level 30 is not kept. The total stays at the sum 100 × (1 +
            // 1.1 + … + 1.1^28) = 1000 × (1.1^29 − 1), about 14863.
            Assert.Equal(0, m.CurrentExperience);
            Assert.Equal(1000 * (Math.Pow(1.1, 29) - 1), m.TotalExperience, 0);
            Assert.Equal(0.5, ResearchRuntime.MasterySpeedBonus, 6); // 29 × 2% capped at 50%
            Assert.Equal(0.29, ResearchRuntime.MasteryPotency, 6);
        }

        [Fact]
        public void CompletionsAnnounceLevelUpOnceAndTheMax()
        {
            Booted.NewGame();
            RConfig.MasteryMaxLevel.Value = 3;
            try
            {
                Booted.Run("frames 30");
                ResearchMastery m = ResearchRuntime.Session.Mastery;
                int ups = 0, maxed = 0;
                m.OnLevelUp += level => ups++;
                m.OnMaxLevel += () => maxed++;
                StackingTests.SetLevel(1, 2); // 90 XP
                Booted.Run("research 4", "wait 11"); // +40
                // 90 + 40 = 130 passes the 100 needed for level 2 but not the 210 needed for level
                // 3, so there is one level-up and no max.
                Assert.Equal((2, 1, 0), (m.CurrentLevel, ups, maxed));
                List<string> screen = Booted.Run("screen");
                Assert.Single(screen, l => l.Contains("Research Mastery 2"));
                Assert.Contains(screen, l => l.Contains("Research speed +2% | repeat discount -1% | stacking potency +1%"));
                StackingTests.SetLevel(1, 3); // 150 + 40 = 190 XP
                Booted.Run("research 4", "wait 14"); // +50 reaches the 210 of level 3
                // 240 XP reaches level 3, the configured max, so there are two level-ups and one
                // max event in total.
                Assert.Equal((3, 2, 1), (m.CurrentLevel, ups, maxed));
                Assert.Contains(Booted.Run("screen"), l => l.Contains("Research Mastery MAXED"));
            }
            finally { Booted.Defaults(); }
        }

        [Fact]
        public void AdvancedLevelingCostIsCappedByMaxCostMultiplier()
        {
            Booted.NewGame();
            // Mastery is off so that its discount does not change the prices that the cost curve
            // gives.
            RConfig.MasteryEnabled.Value = false;
            RConfig.CostCurve.Value = ScalingCurve.AdvancedLeveling;
            RConfig.MaxCostMultiplier.Value = 3f;
            try
            {
                Booted.Run("frames 30");
                StackingTests.SetLevel(1, 1); // the next level is level 2: × 1.5
                // 1.5 times the base 100 food and 50 wood for the next level.
                Assert.Contains(Booted.Run("show"), l => l.Contains("[1]") && l.Contains("price food 150, wood 75 |"));
                StackingTests.SetLevel(1, 10); // 1.5^10 capped at 3
                // 1.5^10 is about 57.7, above the cap of 3, so the prices stop at 300 food and 150
                // wood.
                Assert.Contains(Booted.Run("show"), l => l.Contains("[1]") && l.Contains("price food 300, wood 150 |"));
            }
            finally { Booted.Defaults(); }
        }

        [Fact]
        public void EveryFormulaGrowsAndDiffersFromTheOthers()
        {
            // Fixes the curve parameters and sets a cap of 1e9, so no formula is clipped in the
            // checks below.
            double Ratio(int level, LevelingDifficulty f) => LevelCurve.RatioCapped(level, f, 1.5, 0.25, 1.5, 1e9);
            Assert.Equal(2.25, Ratio(3, LevelingDifficulty.Linear), 9);
            Assert.Equal(new double[] { 1, 1, 2, 3, 5, 8 }, new[] { 0, 1, 2, 3, 4, 5 }.Select(l => Ratio(l, LevelingDifficulty.Fibonacci)));
            Assert.Equal(10, LevelCurve.RatioCapped(50, LevelingDifficulty.Cubic, 1.5, 0.25, 1.5, 10));
            HashSet<double> atEight = new HashSet<double>();
            foreach (LevelingDifficulty f in Enum.GetValues<LevelingDifficulty>())
            {
                for (int level = 2; level <= 8; level++) Assert.True(Ratio(level, f) > Ratio(level - 1, f), f + " at " + level);
                atEight.Add(Ratio(8, f));
            }
            // Ten distinct ratios at level 8 mean that no two formulas give the same value there.
            Assert.Equal(10, atEight.Count);
        }
    }
}
