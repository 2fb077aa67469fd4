// Stand-in for the game's research simulation: advances the running research, keeps the
// per-research effect maps and recomputes per-object stats from them.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Components;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems.GameStateSystems;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Utility;

namespace Systems
{
    // Each update records its structural changes in a command buffer played back right after it.
    public abstract class SystemBaseSimulation : SystemBase
    {
        protected EntityCommandBuffer _changeEntityCommandBuffer;

        protected override void OnUpdate()
        {
            _changeEntityCommandBuffer = new EntityCommandBuffer(Allocator.TempJob);
            OnUpdateSimulation();
            _changeEntityCommandBuffer.Playback(EntityManager);
            _changeEntityCommandBuffer.Dispose();
        }

        protected abstract void OnUpdateSimulation();
    }

    public class ResearchSystem : SystemBaseSimulation
    {
        public static event Action<int> ResearchCompleted;

        private NativeParallelMultiHashMap<int, UnitResearchEffect> _unitEffectMap;
        private NativeParallelMultiHashMap<int, UnitDamageAdditiveResearch> _unitDamageAdditiveResearchMap;
        private NativeParallelMultiHashMap<int, ProjectileRadiusResearch> _projectileRadiusResearchMap;
        private NativeParallelMultiHashMap<int, TowerUnitEffect> _towerUnitEffectMap;
        private NativeParallelMultiHashMap<int, ConstructionDamageResearch> _constructionDamageResearchMap;
        private NativeParallelMultiHashMap<int, HealthResearchEffect> _healthEffectMap;
        private NativeParallelMultiHashMap<int, HealthAdditiveResearch> _healthAdditiveResearchMap;
        private NativeParallelMultiHashMap<int, MoveSpeedEffect> _moveSpeedEffectMap;
        private NativeParallelMultiHashMap<int, UnitTrainingTimeEffect> _unitTrainingTimeEffectMap;
        private NativeParallelMultiHashMap<int, AffectFogEffect> _affectFogEffectMap;
        private NativeParallelMultiHashMap<int, HealSkillResearch> _healerSkillResearchMap;
        private NativeParallelMultiHashMap<int, SkillDurationResearch> _skillsDurationResearchMap;
        private NativeParallelMultiHashMap<int, SkillAreaResearch> _skillsAreaResearchMap;
        private NativeParallelMultiHashMap<int, SkillCastRangeResearch> _skillsCastRangeResearchMap;
        private NativeParallelMultiHashMap<int, SkillSummonResearch> _skillSummonResearchMap;
        private bool _mapsChanged;

        // Per object id, each stat after research (see CleanAffectsDataJob).
        public readonly Dictionary<int, SortedDictionary<string, float>> ObjectStats = new Dictionary<int, SortedDictionary<string, float>>();
        public int Recomputes { get; private set; }

        private ResearchContainer Container => GetSingleton<ResearchContainerSingleton>().Container;
        private List<ResearchItem> Items => GetSingleton<CurrentSettingsSingleton>().missionDifficultyConfiguration.researchConfig.GetAvailableResearches();

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnStartRunning()
        {
            EachMap(MapOp.Create);
            UpdateObjectResearchMap();
            CleanAffectsDataJob.GetJob(this, true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnStopRunning()
        {
            EachMap(MapOp.Dispose);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdateSimulation()
        {
            ResearchContainer c = Container;
            int id = c.CurrentResearchId.Value;
            ResearchSetting setting;
            if (id > 0 && c.ResearchSettingMap.TryGetValue(id, out setting))
            {
                c.ResearchProgress.Value += Time.deltaTime * GameState.ResearchesState.researchSpeed / Math.Max(0.01f, setting.researchTime);
                if (c.ResearchProgress.Value >= 1f) Complete(c, id);
            }
            CleanAffectsDataJob.GetJob(this, false);
        }

        private void Complete(ResearchContainer c, int id)
        {
            c.CompleteResearches.Add(id);
            c.ResearchProgress.Value = -1f;
            c.CurrentResearchId.Value = -1;
            _id = id;
            _found = false;
            EachMap(MapOp.HasId);
            if (!_found) AddEntriesOf(id);
            GameStateArchetypesStorage storage = GameStateUpdateTasksUtility.GetArchetypeStorage();
            storage.UpdateGameState(_changeEntityCommandBuffer, GameStateUpdateTaskType.Researches);
            storage.UpdateGameState(_changeEntityCommandBuffer, GameStateUpdateTaskType.ResearchOwners);
            ResearchCompleted?.Invoke(id);
        }

        // Builds the effect maps from the completed research.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateObjectResearchMap()
        {
            NativeArray<int> done = Container.CompleteResearches.ToNativeArray(Allocator.Temp);
            for (int i = 0; i < done.Length; i++) AddEntriesOf(done[i]);
            done.Dispose();
        }

        private void AddEntriesOf(int id)
        {
            foreach (ResearchItem item in Items)
            {
                _item = item;
                if (item.researchSetting.id == id) EachMap(MapOp.AddItem);
            }
            _mapsChanged = true;
        }

        // ----- one operation over all fifteen maps

        private enum MapOp { Create, Dispose, AddItem, HasId, Sum }

        private MapOp _op;
        private ResearchItem _item;
        private int _id;
        private bool _found;
        private NativeArray<int> _sumIds;
        private readonly Dictionary<int, Dictionary<string, float>> _sums = new Dictionary<int, Dictionary<string, float>>();

        // Lists each map with the item's records for it and what a record adds to its object's stats.
        private void EachMap(MapOp op)
        {
            _op = op;
            Visit(ref _unitEffectMap, r => r.unitEffects, e =>
            {
                Add(e.objectId, "damage%", e.value.damage);
                Add(e.objectId, "attack range%", e.value.maxAttackRange);
                Add(e.objectId, "search range%", e.value.maxTargetSearchRange);
                Add(e.objectId, "attack interval", e.value.attackRate);
            });
            Visit(ref _unitDamageAdditiveResearchMap, r => r.unitDamageAdditiveResearch, e => Add(e.objectId, "damage+", e.value.value));
            Visit(ref _projectileRadiusResearchMap, r => r.projectileRadiusResearch, e => Add(e.objectId, "splash radius%", e.value));
            Visit(ref _towerUnitEffectMap, r => r.towerUnitEffects, e =>
            {
                Add(e.objectId, "tower damage%", e.value.damage);
                Add(e.objectId, "tower range%", e.value.range);
                Add(e.objectId, "tower sight%", e.value.fogAffect);
            });
            Visit(ref _constructionDamageResearchMap, r => r.constructionDamageResearch, e => Add(e.objectId, "siege damage%", e.value.value));
            Visit(ref _healthEffectMap, r => r.healthEffects, e =>
            {
                Add(e.objectId, "health%", e.value.maxHealth);
                Add(e.objectId, "regeneration%", e.value.regenerationValue);
                Add(e.objectId, "regeneration delay", e.value.regenerationStartOffset);
            });
            Visit(ref _healthAdditiveResearchMap, r => r.maxHealthAdditiveResearch, e => Add(e.objectId, "health+", e.value.value));
            Visit(ref _moveSpeedEffectMap, r => r.moveSpeedEffects, e =>
            {
                Add(e.objectId, "move speed%", e.value.speedModify);
                Add(e.objectId, "turn speed%", e.value.rotationSpeedModify);
                Add(e.objectId, "acceleration%", e.value.accelerationModify);
                Add(e.objectId, "turn slowdown%", e.value.speedRotationSlowdownModify);
            });
            Visit(ref _unitTrainingTimeEffectMap, r => r.trainingTimeEffects, e => Add(e.objectId, "training speed-up", e.value));
            Visit(ref _affectFogEffectMap, r => r.affectFogEffects, e => Add(e.objectId, "sight%", e.value));
            Visit(ref _healerSkillResearchMap, r => r.healSkillEffects, e => Add(e.objectId, "heal%", e.value));
            Visit(ref _skillsDurationResearchMap, r => r.skillDurationEffects, e =>
            {
                Add(e.objectId, "ability duration%", e.durationUpgrade);
                Add(e.objectId, "ability cooldown%", e.cooldownUpgrade);
            });
            Visit(ref _skillsAreaResearchMap, r => r.skillAreaEffects, e => Add(e.objectId, "ability area%", e.areaUpgrade));
            Visit(ref _skillsCastRangeResearchMap, r => r.skillCastRangeResearch, e => Add(e.objectId, "cast range%", e.castRangeValue));
            Visit(ref _skillSummonResearchMap, r => r.skillSummonEffects, e => Add(e.objectId, "summons+", e.value.countUpgrade));
        }

        private void Visit<T>(ref NativeParallelMultiHashMap<int, T> map, Func<ResearchItem, T[]> records, Action<T> sum) where T : struct
        {
            switch (_op)
            {
                case MapOp.Create: map = new NativeParallelMultiHashMap<int, T>(64, Allocator.Persistent); break;
                case MapOp.Dispose: map.Dispose(); break;
                case MapOp.HasId: _found |= map.ContainsKey(_id); break;
                case MapOp.AddItem:
                    foreach (T record in records(_item) ?? new T[0]) map.Add(_item.researchSetting.id, record);
                    break;
                case MapOp.Sum:
                    for (int i = 0; i < _sumIds.Length; i++)
                    {
                        T record;
                        NativeParallelMultiHashMapIterator<int> it;
                        if (!map.TryGetFirstValue(_sumIds[i], out record, out it)) continue;
                        do sum(record);
                        while (map.TryGetNextValue(out record, ref it));
                    }
                    break;
            }
        }

        private void Add(int objectId, string stat, float value)
        {
            if (_op != MapOp.Sum) return;
            if (!_sums.TryGetValue(objectId, out var sums)) _sums[objectId] = sums = new Dictionary<string, float>();
            sums[stat] = sums.GetValueOrDefault(stat) + value;
        }

        // Recomputes each prefab's stats from the effect maps when asked to, or when the game
        // changed the maps since the last run.
        public class CleanAffectsDataJob
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool GetJob(ResearchSystem system, bool forceUpdate)
            {
                if (!forceUpdate && !system._mapsChanged) return false;
                system._mapsChanged = false;
                system.Recomputes++;
                system._sums.Clear();
                system._sumIds = system.Container.ResearchSettingMap.GetKeyArray(Allocator.Temp);
                system.EachMap(MapOp.Sum);
                system._sumIds.Dispose();

                EntityManager em = system.EntityManager;
                NativeArray<Entity> all = em.GetAllEntities();
                for (int i = 0; i < all.Length; i++)
                {
                    bool unit = em.HasComponent<UnitBase>(all[i]);
                    if (!unit && !em.HasComponent<BuildingBase>(all[i])) continue;
                    ObjectBaseData b = unit ? em.GetComponentData<UnitBase>(all[i]).value.Value : em.GetComponentData<BuildingBase>(all[i]).value.Value;
                    Dictionary<string, float> sums = system._sums.GetValueOrDefault(b.objectId) ?? new Dictionary<string, float>();
                    float Take(string stat) { sums.Remove(stat, out float v); return v; }

                    SortedDictionary<string, float> stats = new SortedDictionary<string, float>();
                    stats["max health"] = b.maxHealth * (1f + Take("health%")) + Take("health+");
                    stats["sight"] = b.sight * (1f + Take("sight%"));
                    if (unit)
                    {
                        stats["damage"] = b.damage * (1f + Take("damage%")) + Take("damage+");
                        stats["attack interval"] = Math.Max(0.05f, b.attackRate + Take("attack interval"));
                        stats["move speed"] = b.moveSpeed * (1f + Take("move speed%"));
                        stats["training time"] = b.trainingTime * Math.Max(0.05f, 1f - Take("training speed-up"));
                    }
                    foreach (KeyValuePair<string, float> rest in sums)
                    {
                        if (rest.Value != 0f) stats[rest.Key] = rest.Value;
                    }
                    system.ObjectStats[b.objectId] = stats;
                }
                all.Dispose();
                return true;
            }
        }
    }
}
