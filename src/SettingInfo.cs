using BepInEx.Configuration;
using System;

namespace UngodlyDNOResearch
{
    /// <summary>One settings row: a label, what it means, and the entry it writes.</summary>
    public sealed class SettingInfo
    {
        public string Tab;
        public string Label;
        public string Explain;
        /// <summary>
        /// The untyped base lets one row class hold entries of any value type.
        /// </summary>
        public ConfigEntryBase Entry;
        public string RangeText;
        public SettingKind Kind;
        public float Min, Max, Step;
        public Type EnumType;
    }
}
