using System;

namespace UngodlyDNOResearch
{
    /// <summary>How a settings row is drawn in the window.</summary>
    public enum SettingKind
    {
        Toggle,
        Slider,
        IntSlider,
        Choice,
        Key
    }

    /// <summary>How extra research levels add up (see the Stacking Mode setting text).</summary>
    public enum StackingMode
    {
        Linear,
        Diminishing,
        Compounding
    }

    /// <summary>How the price or time of each repeat level grows.</summary>
    public enum ScalingCurve
    {
        Linear,
        Exponential,
        Polynomial,
        AdvancedLeveling
    }

    /// <summary>The Repeatable Research switches an effect falls under.</summary>
    [Flags]
    public enum StackCategory
    {
        None = 0,
        UnitOffense = 1,
        UnitDefense = 2,
        UnitMobility = 4,
        UnitAbilities = 8,
        Structures = 16
    }

    /// <summary>
    /// How a stacked field grows. Percent is the zero value, so new FieldKind[n] means all percent.
    /// </summary>
    public enum FieldKind
    {
        Percent,
        Flat,
        Count,
        AttackSeconds,
        TrainingFraction
    }

    /// <summary>Which safety cap limits a field.</summary>
    public enum CapGroup
    {
        None,
        Damage,
        Range,
        AttackInterval,
        Health,
        Regen,
        Delay,
        MoveSpeed,
        Training,
        Vision,
        Skill,
        Cooldown,
        Summon,
        Splash,
        Flat
    }

    /// <summary>The three front-end drivers, in the order of FrontEnd.SourceNames.</summary>
    public enum FrontEndSource
    {
        PluginObject,
        UiHost,
        PlayerLoop
    }

    /// <summary>Type of the marker system FrontEnd appends to Unity's Update phase.</summary>
    public sealed class UngodlyResearchLoopMarker
    {
    }
}
