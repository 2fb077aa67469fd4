using System;
using System.Collections.Generic;
using ScriptableObjectDefinitions;
using Systems;

namespace UngodlyDNOResearch
{
    // Plans the stacked effect values of every research and writes them into the effect maps.
    internal sealed class StackPlanner
    {
        // One (channel, research) pair; null finals give the pair back its vanilla values.
        private sealed class Plan
        {
            public EffectChannel Channel;
            public ResearchEntry Entry;
            public List<float[]> Finals;
        }

        private readonly List<Plan> _plans = new List<Plan>();
        // Pairs holding stacked values in the maps, keyed by channel index and research id.
        private readonly HashSet<long> _written = new HashSet<long>();

        public int LastWritten, LastClamped, LastSkipped;

        public int WrittenPairs
        {
            get { return _written.Count; }
        }

        // The game has just rebuilt its maps with vanilla values.
        public void ResetWritten()
        {
            _written.Clear();
        }

        // How many times the first level's bonus a research gives; Build compounds per field.
        public static double LevelFactor(int level, StackingMode mode, double strength, double diminishing)
        {
            if (level <= 0) return 0d;
            if (mode != StackingMode.Diminishing) return 1d + strength * (level - 1);
            double factor = 1d, step = strength;
            for (int i = 1; i < level; i++)
            {
                step *= diminishing;
                factor += step;
            }
            return factor;
        }

        public void Build(ResearchSession session, bool active, StackSettings settings)
        {
            _plans.Clear();
            LastClamped = 0;
            foreach (ResearchEntry entry in session.Ordered)
            {
                int level = session.LevelOf(entry.Id);
                entry.StackingNow = active && level >= 2;
                entry.Capped = false;
                double linear = LevelFactor(level, StackingMode.Linear, settings.Strength, settings.Diminishing);
                double factor = LevelFactor(level, settings.Mode, settings.Strength, settings.Diminishing);

                foreach (EffectChannel channel in Channels.All)
                {
                    if (channel.MapField == null) continue;
                    List<float[]> finals = new List<float[]>();
                    bool stacks = false;
                    // Same element order as EffectChannel.Write walks them.
                    foreach (ResearchItem item in entry.Items)
                    {
                        for (int element = 0; element < channel.Length(item); element++)
                        {
                            ObjectInfo info = session.ObjectOf(channel.ObjectIdAt(item, element));
                            bool on = entry.StackingNow && RConfig.CategoryEnabled(channel.CategoryOf(info));
                            stacks |= on;
                            float[] values = new float[channel.FieldCount];
                            for (int field = 0; field < values.Length; field++)
                            {
                                double v = channel.Read(item, element, field);
                                if (on)
                                {
                                    double s = settings.Mode == StackingMode.Compounding && channel.Kinds[field] == FieldKind.Percent
                                        ? Math.Pow(1d + v, linear) - 1d : v * factor;
                                    double capped = Cap(s, v, channel.Caps[field], settings, info);
                                    if (capped != s)
                                    {
                                        LastClamped++;
                                        entry.Capped = true;
                                    }
                                    v = capped;
                                }
                                values[field] = (float)v;
                            }
                            finals.Add(values);
                        }
                    }
                    if (finals.Count > 0)
                        _plans.Add(new Plan { Channel = channel, Entry = entry, Finals = stacks ? finals : null });
                }
            }
        }

        public void Write(ResearchSystem system)
        {
            LastWritten = 0;
            LastSkipped = 0;
            foreach (Plan plan in _plans)
            {
                long key = ((long)plan.Channel.Index << 32) | (uint)plan.Entry.Id;
                // A vanilla pair the maps already hold vanilla needs no write.
                if (plan.Finals == null && !_written.Contains(key)) continue;
                // No entries: the game has not granted this research's effects.
                if (plan.Channel.CountEntries(system, plan.Entry.Id) <= 0)
                {
                    LastSkipped++;
                    continue;
                }
                LastWritten += plan.Channel.Write(system, plan.Entry.Id, plan.Entry.Items, plan.Finals);
                if (plan.Finals != null) _written.Add(key);
                else _written.Remove(key);
            }
        }

        // Keeps the stacked value s of vanilla value v within its safety cap.
        private static double Cap(double s, double v, CapGroup group, StackSettings c, ObjectInfo info)
        {
            switch (group)
            {
                case CapGroup.Damage: return Bound(s, v, c.DamageCap);
                case CapGroup.Range: return Bound(s, v, c.RangeCap);
                case CapGroup.Health: return Bound(s, v, c.HealthCap);
                case CapGroup.Regen: return Bound(s, v, c.RegenCap);
                case CapGroup.MoveSpeed: return Bound(s, v, c.MoveSpeedCap);
                case CapGroup.Splash: return Bound(s, v, c.SplashCap);
                case CapGroup.Vision: return Bound(s, v, c.VisionCap);
                case CapGroup.Skill: return Bound(s, v, c.SkillCap);
                case CapGroup.Flat: return Bound(s, v, c.FlatScale * Math.Abs(v));
                case CapGroup.Training: return Bound(s, v, c.TrainingCap);
                case CapGroup.Cooldown: return Bound(s, v, 1d - c.MinCooldown);
                case CapGroup.Summon: return Math.Min(s, v + c.ExtraSummons);
                case CapGroup.AttackInterval:
                    // The interval is BaseAttackRate + s, so a cut may take at most
                    // (1 - MinAttackInterval) of the base rate; an unknown base rate keeps v.
                    if (info.BaseAttackRate <= 0f) return v;
                    return Bound(s, v, (1d - c.MinAttackInterval) * info.BaseAttackRate);
                default: return s;
            }
        }

        // Caps compare sizes and keep the sign; a vanilla value already past the cap stays.
        private static double Bound(double s, double v, double limit)
        {
            if (Math.Abs(s) <= limit) return s;
            return Math.Abs(v) > limit ? v : Math.Sign(s) * limit;
        }
    }
}
