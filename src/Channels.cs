/*
 * Builds a fixed, ordered registry of research-effect channels and resolves them at startup. The
 * static constructor fills All with one channel per effect type. Each channel bundles a display
 * name, a map field name, a selector for the effect list, an objectId key, and getter and setter
 * lambdas chosen by field number. It also carries a function from ObjectInfo to StackCategory,
 * plus parallel per-field name, kind and cap-group arrays. ResolveAll then calls Resolve on every
 * channel in index order, logs each failure, and stores the success count in ResolvedCount. The
 * category functions send buildings to Structures only for Defense and Vision.
 */
using System;
using System.Collections.Generic;
using ScriptableObjectDefinitions;

namespace UngodlyDNOResearch
{
    /// <summary>
    /// Every research-effect type the game grants, expressed as a channel we can stack.
    /// </summary>
    internal static class Channels
    {
        /// <summary>Each channel's index is its position in this list.</summary>
        public static readonly List<EffectChannel> All = new List<EffectChannel> ();

        /// <summary>
        /// Set only by ResolveAll.
        /// </summary>
        public static int ResolvedCount;

        /// <summary>
        /// Static field initializers run before this body even when declared below it, so All and
        /// the category functions Offense to Abilities are already set here. The order of the Add
        /// calls fixes each channel's Index, so reordering them renumbers every channel.
        /// </summary>
        static Channels ()
        {
            // Any field number other than 0, 1 or 2 reads and writes attackRate, so field 3 is the
            // attack interval. The name, kind and cap-group arrays must each hold four entries in
            // that same field order. The setter returns the changed effect, and the caller must
            // keep that returned value.
            Add (new EffectChannel<UnitResearchEffect> (
                "Unit combat stats", "_unitEffectMap",
                r => r.unitEffects,
                e => e.objectId,
                (e, f) => f == 0 ? e.value.damage :
                          f == 1 ? e.value.maxAttackRange :
                          f == 2 ? e.value.maxTargetSearchRange :
                          e.value.attackRate,
                (e, f, v) => { if (f == 0) e.value.damage = v; else if (f == 1) e.value.maxAttackRange = v;
                               else if (f == 2) e.value.maxTargetSearchRange = v; else e.value.attackRate = v; return e; },
                Offense,
                new[] { "damage", "attack range", "search range", "attack interval" },
                new[] { FieldKind.Percent, FieldKind.Percent, FieldKind.Percent, FieldKind.AttackSeconds },
                new[] { CapGroup.Damage, CapGroup.Range, CapGroup.Range, CapGroup.AttackInterval }));

            // The getter ignores the field number, so any field reads value.value. With one entry
            // in each array, only field 0 is described. CapGroup.Flat is shared with the flat
            // health channel further down.
            Add (new EffectChannel<UnitDamageAdditiveResearch> (
                "Flat unit damage", "_unitDamageAdditiveResearchMap",
                r => r.unitDamageAdditiveResearch, e => e.objectId,
                (e, f) => e.value.value, (e, f, v) => { e.value.value = v; return e; },
                Offense, new[] { "flat damage" },
                new[] { FieldKind.Flat }, new[] { CapGroup.Flat }));

            // new FieldKind[n] leaves every field at FieldKind's zero value. Only the length must
            // match the field count.
            Add (new EffectChannel<ProjectileRadiusResearch> (
                "Splash radius", "_projectileRadiusResearchMap",
                r => r.projectileRadiusResearch, e => e.objectId,
                (e, f) => e.value, (e, f, v) => { e.value = v; return e; },
                Offense, new[] { "splash radius" },
                new FieldKind[1], new[] { CapGroup.Splash }));

            // Field numbers 2 and above all map to fogAffect, which is why it sits in the Vision
            // cap group.
            Add (new EffectChannel<TowerUnitEffect> (
                "Tower garrison", "_towerUnitEffectMap",
                r => r.towerUnitEffects, e => e.objectId,
                (e, f) => f == 0 ? e.value.damage : f == 1 ? e.value.range : e.value.fogAffect,
                (e, f, v) => { if (f == 0) e.value.damage = v; else if (f == 1) e.value.range = v; else e.value.fogAffect = v; return e; },
                Offense, new[] { "tower damage", "tower range", "tower sight" },
                new FieldKind[3],
                new[] { CapGroup.Damage, CapGroup.Range, CapGroup.Vision }));

            // CapGroup.None marks the one field with no cap group assigned.
            Add (new EffectChannel<ConstructionDamageResearch> (
                "Siege damage", "_constructionDamageResearchMap",
                r => r.constructionDamageResearch, e => e.objectId,
                (e, f) => e.value.value, (e, f, v) => { e.value.value = v; return e; },
                Offense, new[] { "building damage" },
                new FieldKind[1], new[] { CapGroup.None }));

            // Field numbers 2 and above all map to regenerationStartOffset, mirroring the tower
            // channel's fall-through. Because it uses the Defense function, a building with this
            // effect lands in Structures while a unit lands in UnitDefense.
            Add (new EffectChannel<HealthResearchEffect> (
                "Health", "_healthEffectMap",
                r => r.healthEffects, e => e.objectId,
                (e, f) => f == 0 ? e.value.maxHealth : f == 1 ? e.value.regenerationValue : e.value.regenerationStartOffset,
                (e, f, v) => { if (f == 0) e.value.maxHealth = v; else if (f == 1) e.value.regenerationValue = v; else e.value.regenerationStartOffset = v; return e; },
                Defense, new[] { "max health", "regeneration", "regeneration delay" },
                new FieldKind[3],
                new[] { CapGroup.Health, CapGroup.Regen, CapGroup.Delay }));

            // The effect list is maxHealthAdditiveResearch while the map name says health, so the
            // map field name and list selector are independent strings. This is the second channel
            // in CapGroup.Flat, alongside flat unit damage.
            Add (new EffectChannel<HealthAdditiveResearch> (
                "Flat health", "_healthAdditiveResearchMap",
                r => r.maxHealthAdditiveResearch, e => e.objectId,
                (e, f) => e.value.value, (e, f, v) => { e.value.value = v; return e; },
                Defense, new[] { "flat health" },
                new[] { FieldKind.Flat }, new[] { CapGroup.Flat }));

            // All four movement fields share the MoveSpeed cap group.
            Add (new EffectChannel<MoveSpeedEffect> (
                "Movement", "_moveSpeedEffectMap",
                r => r.moveSpeedEffects, e => e.objectId,
                (e, f) => f == 0 ? e.value.speedModify : f == 1 ? e.value.rotationSpeedModify :
                          f == 2 ? e.value.accelerationModify : e.value.speedRotationSlowdownModify,
                (e, f, v) => { if (f == 0) e.value.speedModify = v; else if (f == 1) e.value.rotationSpeedModify = v;
                               else if (f == 2) e.value.accelerationModify = v; else e.value.speedRotationSlowdownModify = v; return e; },
                Mobility, new[] { "move speed", "turn speed", "acceleration", "turning slowdown" },
                new FieldKind[4],
                new[] { CapGroup.MoveSpeed, CapGroup.MoveSpeed, CapGroup.MoveSpeed, CapGroup.MoveSpeed }));

            // Training time is filed under UnitMobility, because Mobility ignores the object.
            Add (new EffectChannel<UnitTrainingTimeEffect> (
                "Training time", "_unitTrainingTimeEffectMap",
                r => r.trainingTimeEffects, e => e.objectId,
                (e, f) => e.value, (e, f, v) => { e.value = v; return e; },
                Mobility, new[] { "training speed-up" },
                new[] { FieldKind.TrainingFraction }, new[] { CapGroup.Training }));

            // The getter returns e.value whole, so the effect's value is itself the single stacked
            // number. Vision routes buildings to Structures and everything else to UnitMobility.
            // This channel shares CapGroup.Vision with the tower sight field.
            Add (new EffectChannel<AffectFogEffect> (
                "Sight radius", "_affectFogEffectMap",
                r => r.affectFogEffects, e => e.objectId,
                (e, f) => e.value, (e, f, v) => { e.value = v; return e; },
                Vision, new[] { "sight radius" },
                new FieldKind[1], new[] { CapGroup.Vision }));

            // The map name says healer while the list is healSkillEffects, so the map field name
            // and list selector are set independently. The single field reads and writes e.value
            // whole, like the splash and sight channels.
            Add (new EffectChannel<HealSkillResearch> (
                "Healing power", "_healerSkillResearchMap",
                r => r.healSkillEffects, e => e.objectId,
                (e, f) => e.value, (e, f, v) => { e.value = v; return e; },
                Abilities, new[] { "heal amount" },
                new FieldKind[1], new[] { CapGroup.Skill }));

            // Unlike most channels, both fields live directly on e rather than on e.value. Any
            // field number other than 0 reads cooldownUpgrade. Duration joins the shared Skill cap
            // group, while cooldown gets its own Cooldown group.
            Add (new EffectChannel<SkillDurationResearch> (
                "Ability duration/cooldown", "_skillsDurationResearchMap",
                r => r.skillDurationEffects, e => e.objectId,
                (e, f) => f == 0 ? e.durationUpgrade : e.cooldownUpgrade,
                (e, f, v) => { if (f == 0) e.durationUpgrade = v; else e.cooldownUpgrade = v; return e; },
                Abilities, new[] { "ability duration", "ability cooldown" },
                new FieldKind[2],
                new[] { CapGroup.Skill, CapGroup.Cooldown }));

            // This reads areaUpgrade directly on e. It is one of four Abilities fields in
            // CapGroup.Skill, together with heal amount, ability duration and cast range.
            Add (new EffectChannel<SkillAreaResearch> (
                "Ability area", "_skillsAreaResearchMap",
                r => r.skillAreaEffects, e => e.objectId,
                (e, f) => e.areaUpgrade, (e, f, v) => { e.areaUpgrade = v; return e; },
                Abilities, new[] { "ability area" },
                new FieldKind[1], new[] { CapGroup.Skill }));

            // The setter stores v unchanged, whereas the summon channel below rounds to an
            // integer.
            Add (new EffectChannel<SkillCastRangeResearch> (
                "Ability cast range", "_skillsCastRangeResearchMap",
                r => r.skillCastRangeResearch, e => e.objectId,
                (e, f) => e.castRangeValue, (e, f, v) => { e.castRangeValue = v; return e; },
                Abilities, new[] { "cast range" },
                new FieldKind[1], new[] { CapGroup.Skill }));

            // Math.Round defaults to banker's rounding: 2.5 stores 2, 3.5 stores 4, 2.6 stores 3.
            // The getter widens the stored integer back, so a read after a write returns the
            // rounded count.
            Add (new EffectChannel<SkillSummonResearch> (
                "Summon count", "_skillSummonResearchMap",
                r => r.skillSummonEffects, e => e.objectId,
                (e, f) => e.value.countUpgrade, (e, f, v) => { e.value.countUpgrade = (int) Math.Round (v); return e; },
                Abilities, new[] { "extra summons" },
                new[] { FieldKind.Count }, new[] { CapGroup.Summon }));
        }

        /// <summary>
        /// Index must be taken before the list grows so that it equals the channel's position in
        /// All.
        /// </summary>
        static void Add (EffectChannel channel)
        {
            // Example: the first Add sees Count 0 and gets Index 0, and the fifteenth, summon
            // count, gets Index 14.
            channel.Index = All.Count;
            // Nothing checks for duplicates, so adding the same channel object twice would
            // overwrite its Index and leave two list entries.
            All.Add (channel);
        }

        /// <summary>
        /// Resolve every channel. Returns how many resolved.
        /// Each one is independent; one failure just leaves that effect type vanilla.
        /// </summary>
        public static int ResolveAll ()
        {
            // Each channel is tried even after an earlier one fails. A failure only logs a
            // warning.
            int n = 0;
            // Channels are tried in Index order, so any warnings appear in the same order the
            // static constructor added them.
            foreach (EffectChannel c in All)
            {
                // Resolve's boolean result alone decides the count. The warning names both the map
                // field name and the display name, so a missing effect type can be traced to its
                // ResearchSystem field.
                if (c.Resolve ()) n++;
                else ResearchPlugin.Log.LogWarning ("[Stacking] ResearchSystem field '" + c.MapFieldName +
                    "' (" + c.Name + ") not found; that effect type keeps vanilla one-time behaviour.");
            }
            // Every call overwrites the count. It stays 0 until ResolveAll runs, and it is 0 if no
            // channel resolves.
            ResolvedCount = n;
            // The return value always equals ResolvedCount. With the fifteen channels added above,
            // it ranges from 0 to 15.
            return n;
        }

        // ---- ObjectInfo -> stack category ---------------

        static readonly Func<ObjectInfo, StackCategory> Offense = o => StackCategory.UnitOffense;
        /// <summary>Health travels on buildings too.</summary>
        static readonly Func<ObjectInfo, StackCategory> Defense =
            o => o.IsBuilding ? StackCategory.Structures : StackCategory.UnitDefense;
        /// <summary>
        /// Every object maps to UnitMobility, buildings included.
        /// </summary>
        static readonly Func<ObjectInfo, StackCategory> Mobility = o => StackCategory.UnitMobility;
        /// <summary>Sight travels on buildings too, which have no mobility and no weapons.</summary>
        static readonly Func<ObjectInfo, StackCategory> Vision =
            o => o.IsBuilding ? StackCategory.Structures : StackCategory.UnitMobility;
        /// <summary>
        /// Every object maps to UnitAbilities, whatever its kind.
        /// </summary>
        static readonly Func<ObjectInfo, StackCategory> Abilities = o => StackCategory.UnitAbilities;
    }
}
