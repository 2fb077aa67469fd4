/*
 * Declares every user setting of the mod as a BepInEx config entry and records display data for
 * each one in All, so an in-game settings form can be built from the list. Bind must run before
 * any entry field or All is used: until then the fields are null, and ApplyPreset case 1 would
 * find nothing to reset. Each registration helper binds the entry in the config file, puts a "Min
 * | Max | Default" line at the top of its description, and appends a SettingInfo. The order of
 * entries in All is therefore the order of the calls in Bind. CategoryEnabled and
 * EnabledCategories turn the five repeat checkboxes into StackCategory values, and ApplyPreset
 * writes whole groups of values at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;
using UngodlyDNOResearch.Leveling;

namespace UngodlyDNOResearch
{
    /// <summary>
    /// Every setting the mod uses.
    /// </summary>
    public static class RConfig
    {
        /// <summary>
        /// The ConfigFile handed to Bind. It stays null until Bind has run.
        /// </summary>
        public static ConfigFile File;

        // ---------------------------------------------------------------
        // General
        // ---------------------------------------------------------------
        public static ConfigEntry<KeyboardShortcut> MenuKey;
        /// <summary>
        /// Like every entry field below, this is null until Bind assigns it, so reading .Value
        /// before Bind throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> ModEnabled;
        public static ConfigEntry<float> GuiScale;
        public static ConfigEntry<bool> LevelUpToasts;
        public static ConfigEntry<float> ToastDuration;
        public static ConfigEntry<int> ErrorFallbackThreshold;

        // ---------------------------------------------------------------
        // Repeatable Research
        // ---------------------------------------------------------------
        public static ConfigEntry<bool> RepeatUnitOffense;
        /// <summary>
        /// The five Repeat* toggles are read by CategoryEnabled and EnabledCategories.
        /// </summary>
        public static ConfigEntry<bool> RepeatUnitDefense;
        public static ConfigEntry<bool> RepeatUnitMobility;
        public static ConfigEntry<bool> RepeatUnitAbilities;
        public static ConfigEntry<bool> RepeatStructures;
        /// <summary>
        /// A display-only switch that sits next to the category toggles. It is not part of
        /// EnabledCategories.
        /// </summary>
        public static ConfigEntry<bool> ShowLevelTags;

        // ---------------------------------------------------------------
        // Effect Stacking
        // ---------------------------------------------------------------
        public static ConfigEntry<StackingMode> StackMode;
        /// <summary>
        /// Float slider limited to 0.05..3.
        /// </summary>
        public static ConfigEntry<float> StackStrength;
        /// <summary>
        /// Limited to 0.1..0.99, so the factor always stays below 1.
        /// </summary>
        public static ConfigEntry<float> DiminishingFactor;

        // ---------------------------------------------------------------
        // Cost & Time Scaling
        // ---------------------------------------------------------------
        public static ConfigEntry<float> BaseCostMultiplier;
        /// <summary>
        /// Cost and time each have a matching set of curve, growth, exponent, formula, multiplier
        /// and maximum settings. Each set is registered on the "Cost Scaling" tab.
        /// </summary>
        public static ConfigEntry<ScalingCurve> CostCurve;
        public static ConfigEntry<float> CostGrowth;
        public static ConfigEntry<float> CostExponent;
        public static ConfigEntry<LevelingDifficulty> CostLevelingFormula;
        public static ConfigEntry<float> CostLevelingMultiplier;
        public static ConfigEntry<float> MaxCostMultiplier;
        /// <summary>
        /// An int step limited to 1..100, so it is never zero.
        /// </summary>
        public static ConfigEntry<int> PriceRoundingStep;
        public static ConfigEntry<bool> ScalePopulationCost;
        public static ConfigEntry<float> BaseTimeMultiplier;
        public static ConfigEntry<ScalingCurve> TimeCurve;
        public static ConfigEntry<float> TimeGrowth;
        public static ConfigEntry<float> TimeExponent;
        public static ConfigEntry<LevelingDifficulty> TimeLevelingFormula;
        public static ConfigEntry<float> TimeLevelingMultiplier;
        /// <summary>
        /// Ceiling for the time scaling. Its range is 1..100, while MaxCostMultiplier allows up to
        /// 1000.
        /// </summary>
        public static ConfigEntry<float> MaxTimeMultiplier;

        // ---------------------------------------------------------------
        // Safety Caps
        // ---------------------------------------------------------------
        public static ConfigEntry<int> MaxDamageBonusPct;
        /// <summary>
        /// The Max*Pct caps are ints counted in percent, each with its own range fixed in Bind.
        /// </summary>
        public static ConfigEntry<int> MaxRangeBonusPct;
        /// <summary>
        /// This value is a lower bound, unlike the Max* caps around it. A smaller number therefore
        /// allows more.
        /// </summary>
        public static ConfigEntry<int> MinAttackIntervalPct;
        public static ConfigEntry<int> MaxHealthBonusPct;
        public static ConfigEntry<int> MaxRegenBonusPct;
        public static ConfigEntry<int> MaxMoveSpeedBonusPct;
        /// <summary>
        /// A bool that lives on the Safety Caps tab, so the Balanced preset resets it along with
        /// the numeric caps.
        /// </summary>
        public static ConfigEntry<bool> RespectAiNoTeleport;
        public static ConfigEntry<int> MaxTrainingSpeedUpPct;
        public static ConfigEntry<int> MinSkillCooldownPct;
        public static ConfigEntry<int> MaxSkillBonusPct;
        /// <summary>
        /// Counts creatures, not percent. Its range starts at 0.
        /// </summary>
        public static ConfigEntry<int> MaxExtraSummons;
        public static ConfigEntry<int> MaxSplashBonusPct;
        public static ConfigEntry<int> MaxVisionBonusPct;
        public static ConfigEntry<int> MaxFlatBonusScale;

        // ---------------------------------------------------------------
        // Research Mastery (Advanced Leveling System)
        // ---------------------------------------------------------------
        public static ConfigEntry<bool> MasteryEnabled;
        /// <summary>
        /// Int limited to 2..200.
        /// </summary>
        public static ConfigEntry<int> MasteryMaxLevel;
        public static ConfigEntry<int> MasteryBaseRequiredXp;
        public static ConfigEntry<LevelingDifficulty> MasteryFormula;
        public static ConfigEntry<float> MasteryLevelUpMultiplier;
        /// <summary>
        /// The two CustomFormula entries are shared by every formula set to Custom: mastery, cost
        /// and time.
        /// </summary>
        public static ConfigEntry<float> CustomFormulaGrowth;
        public static ConfigEntry<float> CustomFormulaExponent;
        public static ConfigEntry<int> MasteryXpPerResearch;
        public static ConfigEntry<float> MasteryXpTierBonus;
        public static ConfigEntry<float> MasteryXpLevelBonus;
        public static ConfigEntry<float> MasterySpeedPerLevel;
        public static ConfigEntry<float> MasteryMaxSpeedBonus;
        public static ConfigEntry<float> MasteryDiscountPerLevel;
        public static ConfigEntry<float> MasteryMaxDiscount;
        public static ConfigEntry<float> MasteryPotencyPerLevel;
        public static ConfigEntry<float> MasteryMaxPotency;
        /// <summary>
        /// Float limited to 0..100.
        /// </summary>
        public static ConfigEntry<float> XpBarTransition;

        // ---------------------------------------------------------------
        // Coroutines (More Effective Coroutines Pro)
        // ---------------------------------------------------------------
        public static ConfigEntry<bool> MecRedirect;
        /// <summary>
        /// A logging switch that sits beside the redirect toggle.
        /// </summary>
        public static ConfigEntry<bool> MecLogRedirects;
        /// <summary>
        /// A seconds value limited to 0.1..2.
        /// </summary>
        public static ConfigEntry<float> WatcherInterval;

        /// <summary>
        /// Creates and registers every entry, one helper call per setting. The tab string groups a
        /// setting in the settings form and in ApplyPreset. The numbered section string is the
        /// header it gets in the config file.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Keeps the ConfigFile so other code can reach it through File.
            File = cfg;
            // Clears All so that calling Bind a second time rebuilds the list instead of appending
            // a second copy of every SettingInfo.
            All.Clear();

            // K takes only a default key and no range. F9 is a single key with no modifier keys.
            MenuKey = K(cfg, "General", "1. General", "Menu Key",
                new KeyboardShortcut(KeyCode.F9),
                "Opens and closes the Ungodly Research window. While it is open the mouse " +
                "cursor is shown and unlocked, the game ignores clicks and mouse-wheel zoom " +
                "over the window, and when you close it the cursor is handed back to the " +
                "game exactly as it was (confined to the game window, or locked and hidden " +
                "while you directly control a unit). Works together with the Ungodly " +
                "Diplomacy AI window (F8).");

            // B arguments: tab, section, key, default, explanation. The key string also becomes
            // the label in the form.
            ModEnabled = B(cfg, "General", "1. General", "Mod Enabled", true,
                "Master switch. ON: completed unit research can be researched again and again " +
                "with no level limit, every level stacks its bonuses, prices and times scale " +
                "per level and Research Mastery is active. OFF: the game's original research " +
                "rules return instantly (prices, times and bonuses snap back to vanilla, even " +
                "mid-mission). Your research levels are still kept in your saves, so switching " +
                "it back ON restores them.");

            // F arguments after the key: default 1.0, min 0.75, max 2.5, then 0.05 as the slider
            // step. The step is stored only in SettingInfo, not in the config file.
            GuiScale = F(cfg, "General", "1. General", "GUI Scale", 1.0f, 0.75f, 2.5f, 0.05f,
                "Size of this settings window. It already grows with your screen resolution; " +
                "raise it if the text is still too small (for example on a 4K screen), lower " +
                "it for a more compact window.");

            // Registered as a toggle, so its SettingInfo gets Min 0, Max 1 and Step 1.
            LevelUpToasts = B(cfg, "General", "1. General", "Level-Up Popups", true,
                "ON: a small banner fades in at the top of the screen when a research reaches " +
                "a new level or your Research Mastery levels up, then floats up and fades away. " +
                "It never blocks clicks. OFF: level-ups are only written to the BepInEx log.");

            // Default of 4 seconds, within 1..15, in steps of 0.5.
            ToastDuration = F(cfg, "General", "1. General", "Popup Duration", 4f, 1f, 15f, 0.5f,
                "How many seconds a level-up popup stays fully visible before it floats away. " +
                "Higher = more time to read it; lower = less screen clutter during battles.");

            ErrorFallbackThreshold = I(cfg, "General", "1. General", "Error Fallback Threshold",
                25, 1, 500,
                "Safety net. If the research engine hits this many errors inside one half-second " +
                "check, it switches itself off and the game's original research rules take over, " +
                "so your mission keeps running. Lower = bails out sooner; higher = tolerates rare " +
                "hiccups. Use 'Clear faults' on the Status tab to turn it back on.");

            // ----- Repeatable research by category -----
            RepeatUnitOffense = B(cfg, "Repeatable Research", "2. Repeatable Research",
                "Repeat Unit Offense Research", true,
                "ON: research that raises unit damage, attack speed, attack range, flat damage, " +
                "splash radius, tower-garrison damage/range and siege damage can be researched " +
                "again after it is finished, and every extra level stacks on top. " +
                "OFF: these stay one-time researches like vanilla.");
            // All five Repeat* entries default to ON except RepeatStructures.
            RepeatUnitDefense = B(cfg, "Repeatable Research", "2. Repeatable Research",
                "Repeat Unit Defense Research", true,
                "ON: research that raises the health, flat health and health regeneration of " +
                "units can be repeated and stacks per level. OFF: one-time only, like vanilla.");
            // Maps to StackCategory.UnitMobility in CategoryEnabled and EnabledCategories.
            RepeatUnitMobility = B(cfg, "Repeatable Research", "2. Repeatable Research",
                "Repeat Unit Mobility & Training Research", true,
                "ON: research that makes units move, turn and accelerate faster, trains them " +
                "faster, or widens their sight radius can be repeated and stacks per level. " +
                "OFF: one-time only.");
            // Maps to StackCategory.UnitAbilities.
            RepeatUnitAbilities = B(cfg, "Repeatable Research", "2. Repeatable Research",
                "Repeat Unit Ability Research", true,
                "ON: research that improves unit abilities (healing power, ability duration and " +
                "cooldown, area of effect, cast range, number of summoned units) can be repeated " +
                "and stacks per level. OFF: one-time only.");
            // The only category that defaults to OFF, so EnabledCategories leaves out Structures
            // on a fresh config.
            RepeatStructures = B(cfg, "Repeatable Research", "2. Repeatable Research",
                "Repeat Structure Research", false,
                "ON: research that raises the health, regeneration or sight radius of buildings, " +
                "walls, gates and towers can also be repeated and stacked. OFF (default): " +
                "buildings keep the vanilla one-time bonuses, so only units get stronger with " +
                "repeated research.");
            // Belongs to the "Repeatable Research" tab, which ApplyPreset case 1 does not touch.
            ShowLevelTags = B(cfg, "Repeatable Research", "2. Repeatable Research",
                "Show Levels In Research Panel", true,
                "ON: research tooltips, the current-research banner and the research info panel " +
                "show the level (for example 'Lv 3 -> 4') plus the stacked effect multiplier, " +
                "and the price and time shown are the real scaled ones. OFF: vanilla titles " +
                "(prices and times shown are still the real scaled ones).");

            // ----- Effect stacking -----
            StackMode = E(cfg, "Effect Stacking", "3. Effect Stacking", "Stacking Mode",
                StackingMode.Linear,
                "How extra levels add up. Linear: every extra level adds the same amount again " +
                "(level 5 = 5x the first bonus at full strength). Diminishing: each extra level " +
                "adds a little less than the one before, so bonuses flatten out. Compounding: " +
                "percentage bonuses multiply on top of each other (+10% becomes x1.1 x1.1 x1.1...), " +
                "which grows fastest at high levels; flat bonuses stay linear.");
            // Classic sets this to 0.6 and Ungodly to 1.5. Both values lie inside the 0.05..3
            // range.
            StackStrength = F(cfg, "Effect Stacking", "3. Effect Stacking", "Per-Level Strength",
                1.0f, 0.05f, 3.0f, 0.05f,
                "How much of the first level's bonus every extra level adds. 1.0 = each extra " +
                "level adds the full original bonus again; 0.5 = half of it; 2.0 = double. " +
                "Higher = each level feels much bigger; lower = smaller, finer steps.");
            // Only Classic writes this entry. Ungodly uses Linear mode and leaves whatever value
            // is already there.
            DiminishingFactor = F(cfg, "Effect Stacking", "3. Effect Stacking", "Diminishing Factor",
                0.85f, 0.1f, 0.99f, 0.01f,
                "Only used by Diminishing mode: every extra level adds this fraction of what the " +
                "previous level added. 0.85 = each step is 85% of the last one. Higher = bonuses " +
                "keep growing for longer; lower = bonuses stop growing after a few levels.");

            // ----- Cost & time scaling -----
            BaseCostMultiplier = F(cfg, "Cost Scaling", "4. Cost Scaling", "Base Research Cost Multiplier",
                1.0f, 0.1f, 10f, 0.05f,
                "Multiplies the price of EVERY research, including the very first time you " +
                "research it. 1.0 = vanilla prices. Higher = research is a bigger economic " +
                "investment; lower = cheaper research for a faster tech race.");
            // E builds the options list from Enum.GetNames(ScalingCurve). The form's Choice slider
            // runs from 0 to the number of names minus one.
            CostCurve = E(cfg, "Cost Scaling", "4. Cost Scaling", "Repeat Cost Curve",
                ScalingCurve.Exponential,
                "How the price of each extra level grows. Linear: +Growth of the base price per " +
                "level. Exponential: x(1+Growth) per level, rising faster and faster. Polynomial: " +
                "base x (1 + Growth x level^Exponent). AdvancedLeveling: uses the Advanced " +
                "Leveling System level-up formula chosen below (Linear, SineWave, Exponential, " +
                "Quadratic, Logarithmic, Root, Fibonacci, Geometric, Cubic or Custom).");
            // Range 0..5. Classic writes 0.75 and Ungodly writes 0.35.
            CostGrowth = F(cfg, "Cost Scaling", "4. Cost Scaling", "Repeat Cost Growth",
                0.5f, 0f, 5f, 0.05f,
                "Growth rate used by the Linear, Exponential and Polynomial cost curves. With " +
                "Exponential 0.5 the 2nd level costs x1.5, the 3rd x2.25, the 4th x3.4 of the " +
                "base price. 0 = every level costs the same. Higher = late levels get expensive " +
                "quickly.");
            // Range 1..4. Only Ungodly writes it (1.5). Classic leaves the current value.
            CostExponent = F(cfg, "Cost Scaling", "4. Cost Scaling", "Repeat Cost Exponent",
                2.0f, 1f, 4f, 0.1f,
                "Only used by the Polynomial cost curve: the power the level is raised to. " +
                "1 = straight line, 2 = gentle curve that bends upward, 4 = very steep late levels.");
            // Defaults to the Linear member of LevelingDifficulty. TimeLevelingFormula defaults to
            // Root.
            CostLevelingFormula = E(cfg, "Cost Scaling", "4. Cost Scaling", "Cost Leveling Formula",
                LevelingDifficulty.Linear,
                "Only used when the cost curve is AdvancedLeveling: which Advanced Leveling System " +
                "formula shapes the price growth. Linear/Geometric/Exponential grow smoothly to " +
                "fast, Quadratic and Cubic explode quickly, Root and Logarithmic grow slowly, " +
                "SineWave wobbles, Fibonacci follows the Fibonacci sequence, Custom uses the " +
                "Custom Formula settings on the Research Mastery tab.");
            // The minimum of 1.1 stops this multiplier from being set to 1 or lower.
            CostLevelingMultiplier = F(cfg, "Cost Scaling", "4. Cost Scaling", "Cost Leveling Multiplier",
                1.5f, 1.1f, 100f, 0.05f,
                "The Advanced Leveling System 'level-up multiplier' used by the cost formula above " +
                "(same 1.1 - 100 range as the original asset). Higher = steeper price growth. " +
                "Prices are always limited by Max Cost Multiplier.");
            // Range 1..1000. Ungodly raises it to 200, and Classic does not change it.
            MaxCostMultiplier = F(cfg, "Cost Scaling", "4. Cost Scaling", "Max Cost Multiplier",
                50f, 1f, 1000f, 1f,
                "Hard ceiling: no research level ever costs more than this many times its base " +
                "price, whatever curve you use. Lower = late levels stay affordable; higher = a " +
                "real late-game resource sink.");
            // Default 5, within 1..100. Presets other than Balanced leave it unchanged.
            PriceRoundingStep = I(cfg, "Cost Scaling", "4. Cost Scaling", "Price Rounding Step",
                5, 1, 100,
                "Scaled prices are rounded UP to a multiple of this number so they stay tidy " +
                "(5 turns 143 into 145). 1 = exact prices.");
            // Registered on the Cost Scaling tab, so the Balanced preset resets it to false.
            ScalePopulationCost = B(cfg, "Cost Scaling", "4. Cost Scaling", "Scale Population Cost",
                false,
                "ON: if a research costs population (citizens), that part grows with the level too. " +
                "OFF (default): only resources (food, wood, stone, iron, gold, souls, bones, spirit, " +
                "death metal and the other resource types) scale, so research never eats your " +
                "workforce.");

            // Sits on the Cost Scaling tab even though it is about time, so Balanced resets the
            // time settings too.
            BaseTimeMultiplier = F(cfg, "Cost Scaling", "4. Cost Scaling", "Base Research Time Multiplier",
                1.0f, 0.1f, 10f, 0.05f,
                "Multiplies the research time of EVERY research, including the first time. 1.0 = " +
                "vanilla times. Lower = faster research; higher = slower, more deliberate research.");
            // The Classic and Ungodly presets both set this to Linear, the same as the default.
            TimeCurve = E(cfg, "Cost Scaling", "4. Cost Scaling", "Repeat Time Curve",
                ScalingCurve.Linear,
                "How the research time of each extra level grows (same curve types as the cost curve).");
            // Range 0..5. Classic writes 0.5 and Ungodly writes 0.15.
            TimeGrowth = F(cfg, "Cost Scaling", "4. Cost Scaling", "Repeat Time Growth",
                0.25f, 0f, 5f, 0.05f,
                "Growth rate for the time curve. With Linear 0.25 every extra level takes 25% of " +
                "the base time longer than the one before. 0 = every level takes the base time.");
            // Same 1..4 range as CostExponent, but with a default of 1.5. No preset except
            // Balanced changes it.
            TimeExponent = F(cfg, "Cost Scaling", "4. Cost Scaling", "Repeat Time Exponent",
                1.5f, 1f, 4f, 0.1f,
                "Only used by the Polynomial time curve: the power the level is raised to.");
            // Set only through the form or through Balanced, which restores Root.
            TimeLevelingFormula = E(cfg, "Cost Scaling", "4. Cost Scaling", "Time Leveling Formula",
                LevelingDifficulty.Root,
                "Only used when the time curve is AdvancedLeveling: which Advanced Leveling System " +
                "formula shapes the time growth (Root grows slowly, which suits research time).");
            // Same 1.1..100 range as CostLevelingMultiplier, but with a default of 1.2.
            TimeLevelingMultiplier = F(cfg, "Cost Scaling", "4. Cost Scaling", "Time Leveling Multiplier",
                1.2f, 1.1f, 100f, 0.05f,
                "The Advanced Leveling System level-up multiplier used by the time formula above. " +
                "Times are always limited by Max Time Multiplier.");
            // Range 1..100 in steps of 0.5. Ungodly sets 20.
            MaxTimeMultiplier = F(cfg, "Cost Scaling", "4. Cost Scaling", "Max Time Multiplier",
                10f, 1f, 100f, 0.5f,
                "Hard ceiling: no research level ever takes longer than this many times its base " +
                "research time.");

            // ----- Safety caps -----
            MaxDamageBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Damage Bonus %",
                500, 50, 2000,
                "Most extra damage that stacked research levels may give one unit type, tower " +
                "garrison or siege attack, on top of what vanilla research gives. 500 = at most " +
                "+500% (6x damage). Stops armies from one-shotting everything.");
            // Range 10..500. Classic sets 50 and Ungodly sets 300.
            MaxRangeBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Range Bonus %",
                100, 10, 500,
                "Most extra attack range and target-search range stacked research may add. " +
                "100 = at most double range. Keeps archers and towers from out-ranging the whole " +
                "map (very long ranges also make target searches heavier).");
            // Range 10..100. Classic raises the floor to 50, and Ungodly lowers it to 15.
            MinAttackIntervalPct = I(cfg, "Safety Caps", "5. Safety Caps", "Min Attack Interval %",
                30, 10, 100,
                "Fastest attack speed allowed: the time between attacks can never drop below " +
                "this percent of the unit's base attack time. 30 = at most about 3.3 attacks for " +
                "every 1 attack at base speed. Protects animations and combat timing.");
            // Ungodly sets 5000, which is exactly the top of this range.
            MaxHealthBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Health Bonus %",
                1000, 50, 5000,
                "Most extra max health (percent) stacked research may give. 1000 = at most 11x " +
                "base health.");
            // Shares the 50..5000 range with the health cap. Both presets give the two caps the
            // same values.
            MaxRegenBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Regeneration Bonus %",
                1000, 50, 5000,
                "Most extra health regeneration (percent) stacked research may give.");
            // Range 5..400. Classic sets 40 and Ungodly sets 200.
            MaxMoveSpeedBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Move Speed Bonus %",
                100, 5, 400,
                "Most extra movement, turning and acceleration speed stacked research may give. " +
                "100 = at most double speed. Very fast units can overshoot formations and bump " +
                "through crowds.");
            // Neither Classic nor Ungodly writes this toggle. Only Balanced resets it, because it
            // sits on the Safety Caps tab.
            RespectAiNoTeleport = B(cfg, "Safety Caps", "5. Safety Caps", "Respect AI No-Teleport Guard",
                true,
                "ON: when Ungodly Diplomacy AI's No-Teleport guard is active, stacked move speed " +
                "is additionally kept below 90% of its Speed Tolerance, so the guard never mistakes " +
                "your fast units for teleporting ones. OFF: only the cap above applies.");
            // Range 10..95. Ungodly's 90 stays under the top.
            MaxTrainingSpeedUpPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Training Speed-Up %",
                80, 10, 95,
                "Most training-time reduction stacked research may reach. 80 = training takes at " +
                "least 20% of the base time (5x faster at most). Stops instant armies.");
            // Another lower bound. Ungodly's 10 sits above the minimum of 5.
            MinSkillCooldownPct = I(cfg, "Safety Caps", "5. Safety Caps", "Min Ability Cooldown %",
                25, 5, 100,
                "Ability cooldowns can never drop below this percent of their base cooldown. " +
                "25 = abilities can be used at most 4x as often.");
            // Ungodly's 1000 is the top of the 10..1000 range.
            MaxSkillBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Ability Bonus %",
                300, 10, 1000,
                "Most extra ability duration, area of effect, cast range and healing power stacked " +
                "research may give. 300 = at most 4x.");
            // The minimum of 0 lets extra summons be switched off completely. The presets use 4
            // and 30.
            MaxExtraSummons = I(cfg, "Safety Caps", "5. Safety Caps", "Max Extra Summons",
                10, 0, 50,
                "Most extra creatures that stacked research may add to one summon ability (on top " +
                "of vanilla). Big swarms cost CPU and pathfinding time.");
            // Range 10..1000. The presets use 100 and 600.
            MaxSplashBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Splash Radius Bonus %",
                200, 10, 1000,
                "Most extra splash (area damage) radius stacked research may give to projectiles. " +
                "200 = at most 3x the base radius.");
            // Range 10..500. The presets use 50 and 300.
            MaxVisionBonusPct = I(cfg, "Safety Caps", "5. Safety Caps", "Max Vision Bonus %",
                100, 10, 500,
                "Most extra sight radius (fog of war reveal) stacked research may give. " +
                "100 = at most double sight.");
            // Range 1..100. Classic sets 5 and Ungodly sets 60.
            MaxFlatBonusScale = I(cfg, "Safety Caps", "5. Safety Caps", "Max Flat Bonus Scale",
                20, 1, 100,
                "Flat bonuses (for example '+2 damage' or '+50 health') may grow to at most this " +
                "many times what vanilla research gives. 20 = a +2 damage research tops out at +40.");

            // ----- Research mastery -----
            MasteryEnabled = B(cfg, "Research Mastery", "6. Research Mastery", "Research Mastery Enabled",
                true,
                "ON: every finished research level gives Research Mastery XP. Mastery levels up " +
                "with the Advanced Leveling System formulas and gives faster research, cheaper " +
                "repeat levels and stronger stacking. Mastery is recalculated from your saved " +
                "research levels on every load, so it can never get out of sync. OFF: no mastery " +
                "bonuses.");
            // First entry on the Research Mastery tab. No preset touches any entry on this tab.
            MasteryMaxLevel = I(cfg, "Research Mastery", "6. Research Mastery", "Mastery Max Level",
                30, 2, 200,
                "Highest Research Mastery level (the Advanced Leveling System default is 30). " +
                "At max level extra XP is ignored and the XP bar is full.");
            // Int range 10..100000, the widest of any setting here.
            MasteryBaseRequiredXp = I(cfg, "Research Mastery", "6. Research Mastery", "Mastery Base Required XP",
                100, 10, 100000,
                "XP needed to go from mastery level 1 to 2 (the Advanced Leveling System " +
                "'required experience', default 100). Every later level uses the formula below.");
            // Bound to LevelingDifficulty like the cost and time formulas, so the same options
            // list appears.
            MasteryFormula = E(cfg, "Research Mastery", "6. Research Mastery", "Mastery Leveling Formula",
                LevelingDifficulty.Linear,
                "Advanced Leveling System formula for how much XP each next mastery level needs: " +
                "Linear (x multiplier each level), SineWave, Exponential, Quadratic, Logarithmic, " +
                "Root, Fibonacci, Geometric, Cubic or Custom (uses the Custom Formula settings " +
                "below). Steeper formulas make high mastery levels rare.");
            // Default and minimum are both 1.1, so the slider starts at its lowest position.
            MasteryLevelUpMultiplier = F(cfg, "Research Mastery", "6. Research Mastery", "Mastery Level-Up Multiplier",
                1.1f, 1.1f, 100f, 0.05f,
                "The Advanced Leveling System level-up multiplier (1.1 - 100, default 1.1). " +
                "Higher = each mastery level needs much more XP than the last.");
            // Lives on the Research Mastery tab, so Balanced does not reset it, even though the
            // cost and time Custom formulas depend on it.
            CustomFormulaGrowth = F(cfg, "Research Mastery", "6. Research Mastery", "Custom Formula Growth",
                0.25f, 0f, 10f, 0.05f,
                "Used whenever a formula is set to Custom (mastery, cost or time): next requirement " +
                "= previous x (1 + Growth x level^Exponent). 0 = every level needs the same amount.");
            // Range 0.5..4. This is the only exponent here whose minimum is below 1.
            CustomFormulaExponent = F(cfg, "Research Mastery", "6. Research Mastery", "Custom Formula Exponent",
                1.5f, 0.5f, 4f, 0.1f,
                "Used whenever a formula is set to Custom: the power the level is raised to. " +
                "Higher = the Custom curve bends upward faster.");
            // Int range 1..10000, so a finished level can never be worth zero base XP.
            MasteryXpPerResearch = I(cfg, "Research Mastery", "6. Research Mastery", "XP Per Research Level",
                40, 1, 10000,
                "Base Research Mastery XP for finishing one research level (first-time research " +
                "counts too).");
            // Float range 0..5. A value of 0 removes the tier bonus.
            MasteryXpTierBonus = F(cfg, "Research Mastery", "6. Research Mastery", "XP Tier Bonus",
                0.5f, 0f, 5f, 0.05f,
                "Extra XP for higher-tier research: tier 2 gives +1x this, tier 3 gives +2x this. " +
                "0.5 = tier 2 gives 1.5x XP, tier 3 gives 2x XP.");
            // Float range 0..5. A value of 0 makes every level give only the base XP.
            MasteryXpLevelBonus = F(cfg, "Research Mastery", "6. Research Mastery", "XP Level Bonus",
                0.25f, 0f, 5f, 0.05f,
                "Extra XP for every research level above the first: level 5 of a research gives " +
                "1 + 4 x this times the base XP. Rewards pushing research high.");
            // The per-level values for speed, discount and potency each have their own Max entry
            // below.
            MasterySpeedPerLevel = F(cfg, "Research Mastery", "6. Research Mastery", "Research Speed Per Mastery Level",
                0.02f, 0f, 0.25f, 0.005f,
                "Every mastery level above 1 makes ALL research this much faster (0.02 = +2% speed " +
                "per level).");
            // Range 0..3.
            MasteryMaxSpeedBonus = F(cfg, "Research Mastery", "6. Research Mastery", "Max Mastery Speed Bonus",
                0.5f, 0f, 3f, 0.05f,
                "Cap on the mastery research-speed bonus (0.5 = at most +50% research speed).");
            // Range 0..0.1 in steps of 0.005.
            MasteryDiscountPerLevel = F(cfg, "Research Mastery", "6. Research Mastery", "Repeat Discount Per Mastery Level",
                0.01f, 0f, 0.1f, 0.005f,
                "Every mastery level above 1 makes repeat research levels this much cheaper " +
                "(0.01 = 1% per level). First-time research is not discounted.");
            // Capped at 0.9 by its range, so the discount can never reach 100%.
            MasteryMaxDiscount = F(cfg, "Research Mastery", "6. Research Mastery", "Max Mastery Discount",
                0.40f, 0f, 0.9f, 0.05f,
                "Cap on the mastery price discount for repeat levels (0.4 = at most 40% cheaper).");
            // Range 0..0.1, the same as the discount per level.
            MasteryPotencyPerLevel = F(cfg, "Research Mastery", "6. Research Mastery", "Stacking Potency Per Mastery Level",
                0.01f, 0f, 0.1f, 0.005f,
                "Every mastery level above 1 makes each stacked research level this much stronger " +
                "(0.01 = +1% per level). Safety caps still apply.");
            // Range 0..2.
            MasteryMaxPotency = F(cfg, "Research Mastery", "6. Research Mastery", "Max Mastery Potency",
                0.30f, 0f, 2f, 0.05f,
                "Cap on the mastery stacking-potency bonus (0.3 = stacked levels at most 30% stronger).");
            // Range 0..100 in steps of 1.
            XpBarTransition = F(cfg, "Research Mastery", "6. Research Mastery", "XP Bar Transition",
                10f, 0f, 100f, 1f,
                "How smoothly the mastery XP bar fills in the window (Advanced Leveling System " +
                "'transition duration': 0 = instant, 10 = quick glide, 100 = slow glide).");

            // ----- Coroutines -----
            MecRedirect = B(cfg, "Coroutines", "7. Coroutines", "Run Game Coroutines On MEC Pro", true,
                "ON: the game's own coroutines (UI animations, loading steps, cutscene helpers) run " +
                "on More Effective Coroutines Pro, which creates less garbage and fewer frame " +
                "spikes. When Ungodly Diplomacy AI is installed with its own MEC redirect switched " +
                "on, that mod handles this and this setting waits in the background, so the two " +
                "never double-run anything. OFF: Unity's coroutine scheduler is used.");
            // A plain toggle. Its default is OFF.
            MecLogRedirects = B(cfg, "Coroutines", "7. Coroutines", "Log Redirected Coroutines", false,
                "ON: writes a log line for every game coroutine moved to MEC Pro (useful for " +
                "troubleshooting, noisy). OFF: silent.");
            // Range 0.1..2 seconds in steps of 0.05.
            WatcherInterval = F(cfg, "Coroutines", "7. Coroutines", "Watcher Interval (s)", 0.25f,
                0.1f, 2f, 0.05f,
                "How often (real-time seconds) the MEC Pro watcher checks the Ungodly Diplomacy AI " +
                "state, applies settings you changed and keeps the menu alive. Lower = reacts " +
                "faster; higher = a tiny bit less CPU.");
        }

        // ------------------------------------------------------------------
        // Registration helpers — create the BepInEx setting and remember its
        // display metadata for the settings form.
        // ------------------------------------------------------------------
        private static string Num(float v)
        {
            // Formats with at most three decimals and invariant culture, so the range text always
            // uses a dot. Examples: 1.0f becomes "1", 0.05f becomes "0.05", 0.005f becomes
            // "0.005".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Appends one SettingInfo to All. Because Bind calls the helpers in a fixed order, All
        /// lists settings tab by tab in that order.
        /// </summary>
        private static void Register(string tab, string label, string explain, string range,
            ConfigEntryBase entry, SettingKind kind, float min, float max, float step, Type enumType)
        {
            // Keeps the ConfigEntryBase itself, not a copy of its value, so later reads and writes
            // through SettingInfo.Entry act on the live setting.
            All.Add(new SettingInfo
            {
                Tab = tab,
                Label = label,
                Explain = explain,
                RangeText = range,
                Entry = entry,
                Kind = kind,
                Min = min,
                Max = max,
                Step = step,
                EnumType = enumType
            });
        }

        /// <summary>
        /// The range line for a bool names false and true as Min and Max, followed by the default.
        /// </summary>
        private static ConfigEntry<bool> B(ConfigFile cfg, string tab, string section, string key, bool def, string explain)
        {
            string range = "Min: false (off) | Max: true (on) | Default: " + (def ? "true" : "false");
            // No AcceptableValues are attached here, because a bool needs no range. The range text
            // still appears as the first line of the description.
            ConfigEntry<bool> e = cfg.Bind(section, key, def, new ConfigDescription(range + "\n" + explain));
            // Toggle entries are stored with Min 0, Max 1 and Step 1.
            Register(tab, key, explain, range, e, SettingKind.Toggle, 0f, 1f, 1f, null);
            return e;
        }

        private static ConfigEntry<float> F(ConfigFile cfg, string tab, string section, string key,
            float def, float min, float max, float step, string explain)
        {
            // GuiScale, for example, gives "Min: 0.75 | Max: 2.5 | Default: 1".
            string range = "Min: " + Num(min) + " | Max: " + Num(max) + " | Default: " + Num(def);
            // The AcceptableValueRange is what makes BepInEx clamp values outside min..max, both
            // from the file and from code that assigns Value.
            ConfigEntry<float> e = cfg.Bind(section, key, def,
                new ConfigDescription(range + "\n" + explain, new AcceptableValueRange<float>(min, max)));
            // The same min and max go into SettingInfo, so the form's slider and the config file
            // agree.
            Register(tab, key, explain, range, e, SettingKind.Slider, min, max, step, null);
            return e;
        }

        private static ConfigEntry<int> I(ConfigFile cfg, string tab, string section, string key,
            int def, int min, int max, string explain)
        {
            // Plain int concatenation. ErrorFallbackThreshold, for example, gives "Min: 1 | Max:
            // 500 | Default: 25".
            string range = "Min: " + min + " | Max: " + max + " | Default: " + def;
            ConfigEntry<int> e = cfg.Bind(section, key, def,
                new ConfigDescription(range + "\n" + explain, new AcceptableValueRange<int>(min, max)));
            // Int sliders always use a step of 1.
            Register(tab, key, explain, range, e, SettingKind.IntSlider, min, max, 1f, null);
            return e;
        }

        private static ConfigEntry<T> E<T>(ConfigFile cfg, string tab, string section, string key,
            T def, string explain) where T : struct, Enum
        {
            // Enum.GetNames returns names sorted by their underlying values, so the first and last
            // names are the lowest and highest values.
            string[] names = Enum.GetNames(typeof(T));
            // The full options list is added after the default so the config file shows every name
            // that is allowed.
            string range = "Min: " + names[0] + " | Max: " + names[names.Length - 1] +
                " | Default: " + def + " | Options: " + string.Join(", ", names);
            // Enums get no AcceptableValues, so the range line is only descriptive here.
            ConfigEntry<T> e = cfg.Bind(section, key, def, new ConfigDescription(range + "\n" + explain));
            // Min 0 and Max names.Length - 1 treat the choice as an index into the names.
            // typeof(T) is stored so the form can turn that index back into a name.
            Register(tab, key, explain, range, e, SettingKind.Choice, 0f, names.Length - 1, 1f, typeof(T));
            return e;
        }

        private static ConfigEntry<KeyboardShortcut> K(ConfigFile cfg, string tab, string section, string key,
            KeyboardShortcut def, string explain)
        {
            // The default is written through KeyboardShortcut's string form.
            string range = "Min: any single key | Max: any key plus modifier keys (Ctrl/Alt/Shift) | Default: " + def;
            ConfigEntry<KeyboardShortcut> e = cfg.Bind(section, key, def, new ConfigDescription(range + "\n" + explain));
            // Key entries have no numeric range, so Min, Max and Step are all 0.
            Register(tab, key, explain, range, e, SettingKind.Key, 0f, 0f, 0f, null);
            return e;
        }

        /// <summary>Is a category currently allowed by its checkbox?</summary>
        public static bool CategoryEnabled(StackCategory category)
        {
            // Matches a single category value exactly. None, a combined mask or any unlisted value
            // falls to the default branch and returns false.
            switch (category)
            {
                case StackCategory.UnitOffense: return RepeatUnitOffense.Value;
                case StackCategory.UnitDefense: return RepeatUnitDefense.Value;
                case StackCategory.UnitMobility: return RepeatUnitMobility.Value;
                case StackCategory.UnitAbilities: return RepeatUnitAbilities.Value;
                case StackCategory.Structures: return RepeatStructures.Value;
                default: return false;
            }
        }

        /// <summary>All enabled categories as a mask.</summary>
        public static StackCategory EnabledCategories
        {
            get
            {
                // Starts from None and ORs in one flag for each checkbox that is on. With the
                // default settings the result is UnitOffense | UnitDefense | UnitMobility |
                // UnitAbilities, without Structures.
                StackCategory mask = StackCategory.None;
                if (RepeatUnitOffense.Value) { mask |= StackCategory.UnitOffense; }
                if (RepeatUnitDefense.Value) { mask |= StackCategory.UnitDefense; }
                if (RepeatUnitMobility.Value) { mask |= StackCategory.UnitMobility; }
                if (RepeatUnitAbilities.Value) { mask |= StackCategory.UnitAbilities; }
                if (RepeatStructures.Value) { mask |= StackCategory.Structures; }
                return mask;
            }
        }

        /// <summary>Applies a built-in preset as ONE complete settings block.</summary>
        public static void ApplyPreset(int index)
        {
            // Each index matches the same position in PresetNames and PresetExplain. Any other
            // index falls through every case and changes nothing.
            switch (index)
            {
                case 0: // Classic — gentle, mostly vanilla-like pacing.
                    // Classic writes only the entries listed here. Settings such as CostExponent,
                    // MaxCostMultiplier, PriceRoundingStep or RespectAiNoTeleport keep their
                    // current values.
                    StackMode.Value = StackingMode.Diminishing;
                    StackStrength.Value = 0.6f;
                    DiminishingFactor.Value = 0.8f;
                    CostCurve.Value = ScalingCurve.Exponential;
                    CostGrowth.Value = 0.75f;
                    TimeCurve.Value = ScalingCurve.Linear;
                    TimeGrowth.Value = 0.5f;
                    MaxDamageBonusPct.Value = 200;
                    MaxRangeBonusPct.Value = 50;
                    MinAttackIntervalPct.Value = 50;
                    MaxHealthBonusPct.Value = 300;
                    MaxRegenBonusPct.Value = 300;
                    MaxMoveSpeedBonusPct.Value = 40;
                    MaxTrainingSpeedUpPct.Value = 50;
                    MinSkillCooldownPct.Value = 50;
                    MaxSkillBonusPct.Value = 100;
                    MaxExtraSummons.Value = 4;
                    MaxSplashBonusPct.Value = 100;
                    MaxVisionBonusPct.Value = 50;
                    MaxFlatBonusScale.Value = 5;
                    break;
                case 1: // Balanced — take the shipping defaults completely, so a
                    // setting added in a later version can never be left behind by
                    // the preset (e.g. the population-cost switch).
                    foreach (SettingInfo info in All)
                    {
                        // Matches on the tab string passed to the helpers, not the section.
                        // Renaming a tab in Bind without changing it here would quietly leave
                        // those settings out of the preset.
                        if (info.Tab == "Effect Stacking" || info.Tab == "Cost Scaling" || info.Tab == "Safety Caps")
                        {
                            // Writes through BoxedValue, so one loop can reset bool, int, float
                            // and enum entries alike without knowing their types.
                            info.Entry.BoxedValue = info.Entry.DefaultValue;
                        }
                    }
                    break;
                case 2: // Ungodly — huge linear growth, monster armies.
                    // Like Classic, Ungodly writes only a subset. DiminishingFactor, the leveling
                    // formulas and the time exponent keep their current values.
                    StackMode.Value = StackingMode.Linear;
                    StackStrength.Value = 1.5f;
                    CostCurve.Value = ScalingCurve.Polynomial;
                    CostGrowth.Value = 0.35f;
                    CostExponent.Value = 1.5f;
                    TimeCurve.Value = ScalingCurve.Linear;
                    TimeGrowth.Value = 0.15f;
                    MaxCostMultiplier.Value = 200f;
                    MaxTimeMultiplier.Value = 20f;
                    // 2000 is the top of MaxDamageBonusPct's range. Each value here stays inside
                    // its entry's range, so none of them is clamped.
                    MaxDamageBonusPct.Value = 2000;
                    MaxRangeBonusPct.Value = 300;
                    MinAttackIntervalPct.Value = 15;
                    MaxHealthBonusPct.Value = 5000;
                    MaxRegenBonusPct.Value = 5000;
                    MaxMoveSpeedBonusPct.Value = 200;
                    MaxTrainingSpeedUpPct.Value = 90;
                    MinSkillCooldownPct.Value = 10;
                    MaxSkillBonusPct.Value = 1000;
                    MaxExtraSummons.Value = 30;
                    MaxSplashBonusPct.Value = 600;
                    MaxVisionBonusPct.Value = 300;
                    MaxFlatBonusScale.Value = 60;
                    break;
            }
        }

        /// <summary>
        /// Filled only by Register during Bind. The reference is readonly but the contents are not,
        /// which is why Bind clears the list first.
        /// </summary>
        public static readonly List<SettingInfo> All = new List<SettingInfo>();

        /// <summary>
        /// The first seven names match the tab strings used in Bind. "Research Levels" and "Status"
        /// have no SettingInfo entries in All.
        /// </summary>
        public static readonly string[] Tabs =
        {
            "General", "Repeatable Research", "Effect Stacking",
            "Cost Scaling", "Safety Caps", "Research Mastery", "Coroutines",
            "Research Levels", "Status"
        };

        /// <summary>
        /// Order matches the case numbers in ApplyPreset: 0 is Classic, 1 is Balanced, 2 is
        /// Ungodly.
        /// </summary>
        public static readonly string[] PresetNames =
        {
            "Classic", "Balanced", "Ungodly"
        };

        /// <summary>
        /// Parallel to PresetNames: the text at each index describes the preset at the same index.
        /// </summary>
        public static readonly string[] PresetExplain =
        {
            "Classic: gentle diminishing stacks that flatten out, pricier repeats, tighter safety " +
                "caps. Closest to vanilla pacing.",
            "Balanced: the defaults. Linear stacks, exponential prices, sensible caps.",
            "Ungodly: huge linear stacks, polynomial prices, very high caps. Late-game armies " +
                "become monsters."
        };
    }
}
