/*
 * Describes each research effect table the same way, so shared code can count a table's elements,
 * read their fields as floats and write recomputed values back into the research system.
 * StackSettings.FromConfig takes a snapshot of the configured caps. Each channel wraps one element
 * struct through delegates and reaches the system's multi-hash map for that table by reflection.
 * Resolve must succeed before the map-based methods do anything. Until then they behave as if the
 * map were never created. Write expects its float arrays in the same element order that Length and
 * Read walk.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Unity.Collections;
using ScriptableObjectDefinitions;
using Systems;

namespace UngodlyDNOResearch
{
    // Stacking parameters read from the configuration; percentages are stored as fractions.
    internal struct StackSettings
    {
        public StackingMode Mode;
        public double Strength;
        public double Diminishing;
        public double DamageCap;
        public double RangeCap;
        public double MinAttackInterval;
        public double HealthCap;
        public double RegenCap;
        public double MoveSpeedCap;
        public double TrainingCap;
        public double MinCooldown;
        public double SkillCap;
        public double ExtraSummons;
        public double SplashCap;
        public double VisionCap;
        public double FlatScale;

        /// <summary>
        /// Only Strength is scaled by potency, for example StackStrength 1.0 with potency 0.5 gives
        /// 1.5. Diminishing is clamped to 0.1..0.99, so 1.2 becomes 0.99 and 0.05 becomes 0.1. The
        /// percentage settings are divided by 100, so 250 becomes 2.5. ExtraSummons and FlatScale
        /// are taken as they stand.
        /// </summary>
        public static StackSettings FromConfig(double potency)
        {
            StackSettings settings = new StackSettings
            {
                Mode = RConfig.StackMode.Value,
                Strength = RConfig.StackStrength.Value * (1d + potency),
                Diminishing = Math.Min(0.99, Math.Max(0.1, RConfig.DiminishingFactor.Value)),
                DamageCap = RConfig.MaxDamageBonusPct.Value / 100d,
                RangeCap = RConfig.MaxRangeBonusPct.Value / 100d,
                MinAttackInterval = RConfig.MinAttackIntervalPct.Value / 100d,
                HealthCap = RConfig.MaxHealthBonusPct.Value / 100d,
                RegenCap = RConfig.MaxRegenBonusPct.Value / 100d,
                MoveSpeedCap = RConfig.MaxMoveSpeedBonusPct.Value / 100d,
                TrainingCap = RConfig.MaxTrainingSpeedUpPct.Value / 100d,
                MinCooldown = RConfig.MinSkillCooldownPct.Value / 100d,
                SkillCap = RConfig.MaxSkillBonusPct.Value / 100d,
                ExtraSummons = RConfig.MaxExtraSummons.Value,
                SplashCap = RConfig.MaxSplashBonusPct.Value / 100d,
                VisionCap = RConfig.MaxVisionBonusPct.Value / 100d,
                FlatScale = RConfig.MaxFlatBonusScale.Value,
            };

            // The guard can only lower the move-speed cap, never raise it. For example, a cap of
            // 0.8 with a guard of 0.5 gives 0.5, while a guard of 1.2 leaves 0.8.
            if (RConfig.RespectAiNoTeleport.Value)
            {
                double guardCap = AiBridge.MoveSpeedGuardCap;
                if (guardCap < settings.MoveSpeedCap)
                    settings.MoveSpeedCap = guardCap;
            }

            return settings;
        }
    }

    // One effect table of the research system, described uniformly.
    internal abstract class EffectChannel
    {
        public int Index;
        public string Name;
        public string MapFieldName;
        /// <summary>
        /// This stays null until Resolve finds the field. While it is null, Map returns a default,
        /// uncreated map, so MapCreated gives false, CountEntries gives -1 and Write gives 0.
        /// </summary>
        public FieldInfo MapField;
        public FieldKind[] Kinds;
        public CapGroup[] Caps;
        public string[] FieldNames;

        public abstract int Length(ResearchItem item);
        public abstract int ObjectIdAt(ResearchItem item, int element);
        public abstract float Read(ResearchItem item, int element, int field);
        public abstract StackCategory CategoryOf(ObjectInfo info);
        public abstract bool MapCreated(ResearchSystem system);
        public abstract int CountEntries(ResearchSystem system, int researchId);
        public abstract int Write(ResearchSystem system, int researchId, List<ResearchItem> items, List<float[]> finals);

        public int FieldCount
        {
            // The field count comes from Kinds alone, so anything indexed by field number must
            // match its length.
            get { return Kinds.Length; }
        }

        public bool Resolve()
        {
            // AccessTools.Field looks the field up by name whatever its visibility. A name that
            // does not exist leaves MapField null, and Resolve then reports false.
            MapField = AccessTools.Field(typeof(ResearchSystem), MapFieldName);
            return MapField != null;
        }
    }

    /// <summary>
    /// T is the element struct of one table. The delegates pick the item's array, read its object
    /// id, and get or set a field by index. Because T is a struct, _set returns a changed copy that
    /// the caller must keep.
    /// </summary>
    internal sealed class EffectChannel<T> : EffectChannel where T : struct
    {
        private readonly Func<ResearchItem, T[]> _array;
        private readonly Func<T, int> _objectId;
        private readonly Func<T, int, float> _get;
        private readonly Func<T, int, float, T> _set;
        private readonly Func<ObjectInfo, StackCategory> _category;

        public EffectChannel(string name, string mapField, Func<ResearchItem, T[]> array, Func<T, int> objectId,
            Func<T, int, float> get, Func<T, int, float, T> set, Func<ObjectInfo, StackCategory> category,
            string[] fieldNames, FieldKind[] kinds, CapGroup[] caps)
        {
            Name = name;
            MapFieldName = mapField;
            _array = array;
            _objectId = objectId;
            _get = get;
            _set = set;
            _category = category;
            FieldNames = fieldNames;
            Kinds = kinds;
            Caps = caps;
        }

        public override int Length(ResearchItem item)
        {
            T[] entries = _array(item);
            // A missing array counts as zero elements, so a research without this table is treated
            // as empty.
            return entries != null ? entries.Length : 0;
        }

        public override int ObjectIdAt(ResearchItem item, int element)
        {
            // There is no null or range check here: element must be below Length(item), and the
            // array must exist.
            return _objectId(_array(item)[element]);
        }

        public override float Read(ResearchItem item, int element, int field)
        {
            return _get(_array(item)[element], field);
        }

        public override StackCategory CategoryOf(ObjectInfo info)
        {
            return _category(info);
        }

        /// <summary>
        /// The reflected value comes back boxed, and unboxing copies the container struct. A native
        /// container struct is a handle to native memory, so Add and Remove on the copy still
        /// change the system's own map.
        /// </summary>
        private NativeParallelMultiHashMap<int, T> Map(ResearchSystem system)
        {
            if (MapField == null || system == null)
                return default(NativeParallelMultiHashMap<int, T>);

            object boxed = MapField.GetValue(system);
            if (boxed == null)
                return default(NativeParallelMultiHashMap<int, T>);
            return (NativeParallelMultiHashMap<int, T>)boxed;
        }

        public override bool MapCreated(ResearchSystem system)
        {
            return Map(system).IsCreated;
        }

        public override int CountEntries(ResearchSystem system, int researchId)
        {
            NativeParallelMultiHashMap<int, T> map = Map(system);
            // -1 marks a map that does not exist, as distinct from a research that has zero
            // entries.
            if (!map.IsCreated)
                return -1;

            int count = 0;
            T value;
            NativeParallelMultiHashMapIterator<int> iterator;
            if (map.TryGetFirstValue(researchId, out value, out iterator))
            {
                do
                {
                    count++;
                }
                while (map.TryGetNextValue(out value, ref iterator));
            }
            return count;
        }

        /// <summary>
        /// Every entry for researchId is removed, then each element of each item is added back in
        /// list order. finals is read by the running count of written elements, so it needs one
        /// array per element in that order. For example, items with 2 and 3 elements need 5 arrays,
        /// and a shorter list throws. Each array overwrites fields 0 to its own length minus 1. If
        /// the map is not created, nothing is removed and 0 is returned.
        /// </summary>
        public override int Write(ResearchSystem system, int researchId, List<ResearchItem> items, List<float[]> finals)
        {
            NativeParallelMultiHashMap<int, T> map = Map(system);
            if (!map.IsCreated)
                return 0;

            map.Remove(researchId);
            int written = 0;
            for (int i = 0; i < items.Count; i++)
            {
                T[] entries = _array(items[i]);
                if (entries == null)
                    continue;

                for (int element = 0; element < entries.Length; element++)
                {
                    T entry = entries[element];
                    // With null finals, the elements are written back unchanged, restoring the
                    // table's original values.
                    if (finals != null)
                    {
                        float[] values = finals[written];
                        for (int field = 0; field < values.Length; field++)
                            entry = _set(entry, field, values[field]);
                    }
                    map.Add(researchId, entry);
                    written++;
                }
            }
            return written;
        }
    }
}
