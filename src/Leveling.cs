using System;

namespace UngodlyDNOResearch.Leveling
{
    /// <summary>Level-up formulas, in the order the setting texts list them.</summary>
    public enum LevelingDifficulty
    {
        Linear,
        SineWave,
        Exponential,
        Quadratic,
        Logarithmic,
        Root,
        Fibonacci,
        Geometric,
        Cubic,
        Custom
    }

    public static class LevelCurve
    {
        // Requirement of level over that of level 1, built level by level; stopping at cap once
        // passed keeps huge levels from overflowing.
        public static double RatioCapped(int level, LevelingDifficulty formula, double multiplier,
            double customGrowth, double customExponent, double cap)
        {
            double before = 1d;
            double r = 1d;
            for (int k = 1; k < level && r < cap; k++)
            {
                double next = Next(r, before, k, formula, multiplier - 1d, customGrowth, customExponent);
                before = r;
                r = next;
            }
            return Math.Min(r, cap);
        }

        // Requirement of level k + 1 from that of level k (prev) and k - 1 (before); g is the
        // multiplier's growth part. Every factor is at least 1, so no level needs less than the last.
        private static double Next(double prev, double before, int k, LevelingDifficulty formula,
            double g, double growth, double exponent)
        {
            switch (formula)
            {
                case LevelingDifficulty.SineWave: return prev * (1d + g * (1d + 0.5 * Math.Sin(k)));
                case LevelingDifficulty.Exponential: return prev * Math.Pow(1d + g, k);
                case LevelingDifficulty.Quadratic: return prev * (1d + g * k * k);
                case LevelingDifficulty.Cubic: return prev * (1d + g * k * k * k);
                case LevelingDifficulty.Logarithmic: return prev * (1d + g / k);
                case LevelingDifficulty.Root: return prev * (1d + g / Math.Sqrt(k));
                // 1, 2, 3, 5, 8...: the multiplier plays no part.
                case LevelingDifficulty.Fibonacci: return prev + before;
                case LevelingDifficulty.Geometric: return prev * (1d + g * k);
                case LevelingDifficulty.Custom: return prev * (1d + growth * Math.Pow(k, exponent));
                default: return prev * (1d + g);
            }
        }
    }

    /// <summary>Mastery levels fed by research XP; the events fire only for announced XP.</summary>
    public sealed class ResearchMastery
    {
        private int _baseXp = 100;
        private LevelingDifficulty _formula;
        private double _multiplier = 1.1, _growth, _exponent = 1d;

        public int CurrentLevel { get; private set; } = 1;
        public int MaxLevel { get; private set; } = 30;
        public double TotalExperience { get; private set; }
        public double CurrentExperience { get; private set; }
        public bool IsMaxLevel => CurrentLevel >= MaxLevel;

        public event Action<int> OnLevelUp;
        public event Action OnMaxLevel;

        // The base from level 1 to 2, then by the formula.
        public double RequiredExperience =>
            _baseXp * LevelCurve.RatioCapped(CurrentLevel, _formula, _multiplier, _growth, _exponent, double.MaxValue);

        public void Configure(int maxLevel, int baseRequiredXp, LevelingDifficulty formula, float levelUpMultiplier,
            float customGrowth, float customExponent)
        {
            MaxLevel = maxLevel;
            _baseXp = baseRequiredXp;
            _formula = formula;
            _multiplier = levelUpMultiplier;
            _growth = customGrowth;
            _exponent = customExponent;
        }

        public void Reset()
        {
            CurrentLevel = 1;
            TotalExperience = 0d;
            CurrentExperience = 0d;
        }

        public void AddExperience(double xp, bool announce)
        {
            if (IsMaxLevel || xp <= 0d) return;
            TotalExperience += xp;
            CurrentExperience += xp;
            double required = RequiredExperience;
            while (CurrentExperience >= required)
            {
                CurrentExperience -= required;
                CurrentLevel++;
                if (announce && OnLevelUp != null) OnLevelUp(CurrentLevel);
                if (IsMaxLevel)
                {
                    // XP past the top level is ignored.
                    TotalExperience -= CurrentExperience;
                    CurrentExperience = 0d;
                    if (announce && OnMaxLevel != null) OnMaxLevel();
                    return;
                }
                required = RequiredExperience;
            }
        }
    }

    /// <summary>The XP the bar shows, gliding toward the real value.</summary>
    public sealed class SmoothXpBar
    {
        private int _level;

        public double Displayed { get; private set; }

        public void Step(double value, int level, float transition, float dt)
        {
            // A new level starts the bar over from empty.
            if (level != _level)
            {
                _level = level;
                Displayed = 0d;
            }
            // The glide rate falls as transition grows: 10 closes 95% of the gap in a second, 100 in ten.
            Displayed = transition <= 0f ? value : Displayed + (value - Displayed) * (1d - Math.Exp(-dt * 30d / transition));
        }
    }
}
