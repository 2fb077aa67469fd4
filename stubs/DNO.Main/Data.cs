// Stand-in for the game's research data: the mission's research definitions with their effect
// records, the research settings and prices, the research container singleton with its
// new-game / load / save entry points, and the prefab components.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.Structs;
using ScriptableObjectDefinitions;
using Unity.Collections;
using Unity.Entities;

namespace ScriptableObjectDefinitions
{
    public struct UnitEffectValue { public float damage, maxAttackRange, maxTargetSearchRange, attackRate; }
    public struct FloatEffectValue { public float value; }
    public struct TowerEffectValue { public float damage, range, fogAffect; }
    public struct HealthEffectValue { public float maxHealth, regenerationValue, regenerationStartOffset; }
    public struct MoveSpeedValue { public float speedModify, rotationSpeedModify, accelerationModify, speedRotationSlowdownModify; }
    public struct SummonEffectValue { public int countUpgrade; }

    public struct UnitResearchEffect { public int objectId; public UnitEffectValue value; }
    public struct UnitDamageAdditiveResearch { public int objectId; public FloatEffectValue value; }
    public struct ProjectileRadiusResearch { public int objectId; public float value; }
    public struct TowerUnitEffect { public int objectId; public TowerEffectValue value; }
    public struct ConstructionDamageResearch { public int objectId; public FloatEffectValue value; }
    public struct HealthResearchEffect { public int objectId; public HealthEffectValue value; }
    public struct HealthAdditiveResearch { public int objectId; public FloatEffectValue value; }
    public struct MoveSpeedEffect { public int objectId; public MoveSpeedValue value; }
    public struct UnitTrainingTimeEffect { public int objectId; public float value; }
    public struct AffectFogEffect { public int objectId; public float value; }
    public struct HealSkillResearch { public int objectId; public float value; }
    public struct SkillDurationResearch { public int objectId; public float durationUpgrade, cooldownUpgrade; }
    public struct SkillAreaResearch { public int objectId; public float areaUpgrade; }
    public struct SkillCastRangeResearch { public int objectId; public float castRangeValue; }
    public struct SkillSummonResearch { public int objectId; public SummonEffectValue value; }

    public class ResearchItem
    {
        public ResearchSetting researchSetting;
        public string researchName;
        public UnitResearchEffect[] unitEffects;
        public UnitDamageAdditiveResearch[] unitDamageAdditiveResearch;
        public ProjectileRadiusResearch[] projectileRadiusResearch;
        public TowerUnitEffect[] towerUnitEffects;
        public ConstructionDamageResearch[] constructionDamageResearch;
        public HealthResearchEffect[] healthEffects;
        public HealthAdditiveResearch[] maxHealthAdditiveResearch;
        public MoveSpeedEffect[] moveSpeedEffects;
        public UnitTrainingTimeEffect[] trainingTimeEffects;
        public AffectFogEffect[] affectFogEffects;
        public HealSkillResearch[] healSkillEffects;
        public SkillDurationResearch[] skillDurationEffects;
        public SkillAreaResearch[] skillAreaEffects;
        public SkillCastRangeResearch[] skillCastRangeResearch;
        public SkillSummonResearch[] skillSummonEffects;
    }

    public class ResearchSettingsDefinition
    {
        private readonly List<ResearchItem> _items;
        public int[] startResearches;

        public ResearchSettingsDefinition(List<ResearchItem> items, int[] completedAtStart)
        {
            _items = items;
            startResearches = completedAtStart ?? new int[0];
        }

        public List<ResearchItem> GetAvailableResearches() { return _items; }
    }

    public class MissionDifficultyConfiguration
    {
        public ResearchSettingsDefinition researchConfig;
    }
}

namespace Components.Structs
{
    public enum ResearchTier { First, Second, Third, Fourth }

    public struct PriceBaseData
    {
        public int foodPrice, woodPrice, stonePrice, ironPrice, moneyPrice, peoplePrice, soulsPrice, bonesPrice,
            spiritPrice, allowancePrice, spreaderPrice, deathMetalPrice, workAmountPrice, workAmountPriceRepair;
    }

    public struct ResearchSetting
    {
        public int id;
        public ResearchTier tier;
        public PriceBaseData price;
        public float researchTime;
        public int ownerObjectId;
        public int parentId;
    }

    // What the save holds of research: each completed id once, the running id and its progress.
    public struct ResearchSaveData
    {
        public int[] completeResearches;
        public int currentResearchId;
        public float researchProgress;
    }

    // The game's shared view of the research state, read by its UI.
    public static class GameState
    {
        public static class ResearchesState
        {
            public static int currentResearchId = -1;
            public static float researchSpeed = 1f;
        }
    }
}

namespace Components.RawComponents
{
    public class LoadedGameData
    {
        public int saveVersion;
        public ResearchSaveData research;
    }

    public struct LoadData
    {
        public LoadedGameData LoadedData;
    }
}

namespace Components.SharedContainerSingletons
{
    public struct ResearchContainer
    {
        public NativeParallelHashSet<int> CompleteResearches;
        public NativeParallelHashSet<int> CompleteBuildings;
        public NativeReference<int> CurrentResearchId;
        public NativeReference<float> ResearchProgress;
        public NativeParallelHashMap<int, ResearchSetting> ResearchSettingMap;
    }
}

namespace Components.SingletonComponents
{
    public struct CurrentSettingsSingleton
    {
        public MissionDifficultyConfiguration missionDifficultyConfiguration;
    }

    public struct ResearchContainerSingleton
    {
        public ResearchContainer Container;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void NewGameInitialize(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings)
        {
            ResearchSettingsDefinition config = gameSettings.missionDifficultyConfiguration.researchConfig;
            Create(system, config, new ResearchSaveData { completeResearches = config.startResearches, currentResearchId = -1 });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadGameInitialize(SystemBase system, NativeParallelHashMap<int, Entity> prefabMap, CurrentSettingsSingleton gameSettings, ref LoadData loadData)
        {
            Create(system, gameSettings.missionDifficultyConfiguration.researchConfig, loadData.LoadedData.research);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ResearchSaveData GetSaveData(SystemBase system)
        {
            ResearchContainer c = system.GetSingleton<ResearchContainerSingleton>().Container;
            NativeArray<int> done = c.CompleteResearches.ToNativeArray(Allocator.Temp);
            ResearchSaveData data = new ResearchSaveData
            {
                completeResearches = done.ToArray(),
                currentResearchId = c.CurrentResearchId.Value,
                researchProgress = c.ResearchProgress.Value
            };
            done.Dispose();
            return data;
        }

        private static void Create(SystemBase system, ResearchSettingsDefinition config, ResearchSaveData saved)
        {
            ResearchContainer c = new ResearchContainer
            {
                CompleteResearches = new NativeParallelHashSet<int>(64, Allocator.Persistent),
                CompleteBuildings = new NativeParallelHashSet<int>(16, Allocator.Persistent),
                CurrentResearchId = new NativeReference<int>(saved.currentResearchId > 0 ? saved.currentResearchId : -1, Allocator.Persistent),
                ResearchProgress = new NativeReference<float>(saved.currentResearchId > 0 ? saved.researchProgress : 0f, Allocator.Persistent),
                ResearchSettingMap = new NativeParallelHashMap<int, ResearchSetting>(64, Allocator.Persistent)
            };
            foreach (ResearchItem item in config.GetAvailableResearches()) c.ResearchSettingMap.TryAdd(item.researchSetting.id, item.researchSetting);
            foreach (int id in saved.completeResearches ?? new int[0]) c.CompleteResearches.Add(id);
            system.EntityManager.AddComponentData(system.EntityManager.CreateEntity(), new ResearchContainerSingleton { Container = c });
        }
    }
}

namespace Components
{
    // A prefab's base numbers before research.
    public struct ObjectBaseData
    {
        public int objectId;
        public float damage, attackRate, maxHealth, moveSpeed, trainingTime, sight;
    }

    public struct UnitBase { public BlobAssetReference<ObjectBaseData> value; }
    public struct BuildingBase { public BlobAssetReference<ObjectBaseData> value; }
}
