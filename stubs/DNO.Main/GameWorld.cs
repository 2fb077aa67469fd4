// Stand-in for the game as the console host drives it: the mission model, new game and load,
// the world update in the PlayerLoop, the player's research actions, the coroutines a finished
// research plays, and a text view of what the game shows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Components;
using Components.RawComponents;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using ScriptableObjectDefinitions;
using Systems;
using Systems.GameStateSystems;
using Systems.GameStateSystems.GameState;
using Systems.InputSystems;
using UI.Research;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.LowLevel;
using Utility;

namespace GameStandIn
{
    public sealed class MissionObject
    {
        public int Id;
        public string Name;
        public string Kind = "unit";
        public float AttackRate, Damage, Health, MoveSpeed, TrainingTime, Sight;
    }

    public sealed class MissionResearch
    {
        public int Id, Tier, Owner, Parent = -1;
        public string Name, Title;
        public Dictionary<string, int> Price;
        public float Time;
        // The effect arrays as ResearchItem holds them (unitEffects, healthEffects, ...).
        public ResearchItem Effects;
    }

    public sealed class Mission
    {
        public string Name;
        public float ResearchSpeed = 1f;
        public Dictionary<string, int> Stock;
        public int[] CompletedBuildings = new int[0], CompletedResearches = new int[0];
        public List<MissionObject> Objects = new List<MissionObject>();
        public List<MissionResearch> Researches = new List<MissionResearch>();
    }

    public sealed class SaveFile
    {
        public int SaveVersion;
        public Mission Mission;
        public Dictionary<string, int> Stock;
        public ResearchSaveData Research;
    }

    public static class GameWorld
    {
        public const int CurrentSaveVersion = 17;
        public static readonly JsonSerializerOptions Json = new JsonSerializerOptions
        {
            IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault, WriteIndented = true
        };

        public static Mission Mission { get; private set; }
        public static ResearchSystem Research { get; private set; }
        public static PlayerInputSystem PlayerInput { get; private set; }
        public static ResearchFanfare Fanfare { get; private set; }
        public static int UiRefreshes { get; private set; }
        internal static readonly Dictionary<int, string> NameKeys = new Dictionary<int, string>();

        private static World _world;
        private static GameCursorSystem _cursor;
        private static GameObject _root;
        private static ResearchHint _hint;
        private static ResearchPanel _panel;
        private static ResearchInfoPanel _info;
        private static ResearchIndicator _indicator;
        private static ResearchCloseButton _button;
        private static ResearchCurrentItem _current;
        private static readonly List<ResearchItemBehaviour> Items = new List<ResearchItemBehaviour>();

        static GameWorld()
        {
            ResearchSystem.ResearchCompleted += id => Fanfare.Play(ResearchUi.NameOf(id));
        }

        public static ResearchContainer Container => Research.GetSingleton<ResearchContainerSingleton>().Container;

        public static Dictionary<string, int> Stock
        {
            get
            {
                Dictionary<string, int> stock = new Dictionary<string, int>();
                for (int i = 0; i < ResourcesContainer.Names.Length; i++) stock[ResourcesContainer.Names[i]] = ResourceState.AsResourcesContainer[i];
                return stock;
            }
        }

        public static void NewGame(Mission mission) { Build(mission, null); }

        public static void Load(SaveFile save) { Build(save.Mission, save); }

        public static SaveFile Save()
        {
            return new SaveFile { SaveVersion = CurrentSaveVersion, Mission = Mission, Stock = Stock, Research = ResearchContainerSingleton.GetSaveData(Research) };
        }

        // Starts the research if the game's state map says Appropriate, paying its price; a running
        // research is cancelled first. Returns the refusing state, Researching, or null (unknown id).
        public static ResearchState? StartResearch(int id)
        {
            UpdateResearchStateJob.Run(Research);
            ResearchState state;
            if (!ResearchesState.ResearchStateMap.TryGetValue(id, out state)) return null;
            if (state != ResearchState.Appropriate) return state;
            Cancel();
            Pay(id, -1, id);
            return ResearchState.Researching;
        }

        // Stops the running research and refunds its price.
        public static bool Cancel()
        {
            int id = Container.CurrentResearchId.Value;
            if (id <= 0) return false;
            Pay(id, 1, -1);
            return true;
        }

        // Pays (sign -1) or refunds (+1) the research's price and sets the running research.
        private static void Pay(int id, int sign, int running)
        {
            ResearchContainer c = Container;
            PriceBaseData price = c.ResearchSettingMap[id].price;
            ResourcesContainer stock = ResourceState.AsResourcesContainer;
            ResourceState.AsResourcesContainer = sign > 0 ? stock.Increment(price) : stock.Decrement(price);
            c.CurrentResearchId.Value = running;
            c.ResearchProgress.Value = 0f;
            QueueUiRefresh();
        }

        // Appends the world update to the PlayerLoop's Update phase unless it is there already.
        public static void InstallLoop()
        {
            PlayerLoopSystem root = PlayerLoop.GetCurrentPlayerLoop();
            for (int i = 0; i < root.subSystemList.Length; i++)
            {
                PlayerLoopSystem[] old = root.subSystemList[i].subSystemList ?? new PlayerLoopSystem[0];
                if (root.subSystemList[i].type != typeof(UnityEngine.PlayerLoop.Update) || Array.Exists(old, s => s.type == typeof(GameWorld))) continue;
                PlayerLoopSystem[] grown = new PlayerLoopSystem[old.Length + 1];
                old.CopyTo(grown, 0);
                grown[old.Length] = new PlayerLoopSystem { type = typeof(GameWorld), updateDelegate = Step };
                root.subSystemList[i].subSystemList = grown;
                PlayerLoop.SetPlayerLoop(root);
            }
        }

        public static List<string> Show()
        {
            List<string> lines = new List<string> { "Mission: " + Mission?.Name };
            if (Research == null) return lines;
            foreach (ResearchItemBehaviour item in Items)
            {
                ResearchState state;
                ResearchesState.ResearchStateMap.TryGetValue(item.researchId, out state);
                _hint.UpdatePrice(item.researchId);
                lines.Add("  [" + item.researchId + "] " + item.ShownHint.Tittle + " | " + item.ShownHint.Description + " | price " + _hint.PriceText
                    + " | " + state + (item.ShownHint.Restrictions != null ? " | hint: " + item.ShownHint.Restrictions : ""));
            }
            string progress = (Math.Max(0f, Container.ResearchProgress.Value) * 100f).ToString("0", CultureInfo.InvariantCulture);
            lines.Add("Current: " + (Container.CurrentResearchId.Value > 0 ? _panel.currentResearchTitle.text + " at " + progress + "%" : "none")
                + " | banner: " + _current.ShownHint.Tittle + " | info: " + _info.Text + " | indicator: " + _indicator.Text + " | " + _button.Label);
            lines.Add("Stock: " + ResourceState.AsResourcesContainer);
            foreach (MissionObject o in Mission.Objects)
            {
                List<string> stats = new List<string>();
                foreach (KeyValuePair<string, float> stat in Research.ObjectStats[o.Id]) stats.Add(stat.Key + " " + stat.Value.ToString("0.###", CultureInfo.InvariantCulture));
                lines.Add("  " + o.Name + " (" + o.Id + "): " + string.Join(", ", stats));
            }
            lines.Add("Coroutines:");
            foreach (string entry in Fanfare.Log) lines.Add("  " + entry);
            lines.Add("Camera zoom " + PlayerInput.CameraZoom.ToString("0.#", CultureInfo.InvariantCulture) + ", pointer over UI " + PlayerInput.PointerOverUi
                + ", cursor " + Cursor.lockState + (Cursor.visible ? " visible" : " hidden"));
            return lines;
        }

        private static void Build(Mission mission, SaveFile save)
        {
            Research?.StopRunning();
            if (_root != null) UnityEngine.Object.Destroy(_root);
            Mission = mission;
            _world = new World();
            EntityManager em = _world.EntityManager;
            NativeParallelHashMap<int, Entity> prefabs = new NativeParallelHashMap<int, Entity>(16, Allocator.Persistent);
            foreach (MissionObject o in mission.Objects)
            {
                Entity prefab = em.CreateEntity();
                BlobAssetReference<ObjectBaseData> blob = BlobAssetReference<ObjectBaseData>.Create(new ObjectBaseData
                {
                    objectId = o.Id, damage = o.Damage, attackRate = o.AttackRate, maxHealth = o.Health, moveSpeed = o.MoveSpeed, trainingTime = o.TrainingTime, sight = o.Sight
                });
                if (o.Kind == "building") em.AddComponentData(prefab, new BuildingBase { value = blob });
                else em.AddComponentData(prefab, new UnitBase { value = blob });
                prefabs.Add(o.Id, prefab);
            }

            List<ResearchItem> items = new List<ResearchItem>();
            foreach (MissionResearch r in mission.Researches)
            {
                // A copy, so the mission keeps only what it was given.
                ResearchItem item = JsonSerializer.Deserialize<ResearchItem>(JsonSerializer.Serialize(r.Effects ?? new ResearchItem(), Json), Json);
                item.researchName = r.Name;
                item.researchSetting = new ResearchSetting
                {
                    id = r.Id, tier = (ResearchTier)r.Tier, price = ResourcesContainer.Price(AmountsOf(r.Price)), researchTime = r.Time, ownerObjectId = r.Owner, parentId = r.Parent
                };
                items.Add(item);
                NameKeys[r.Id] = r.Name;
                LocalizationStrings.Researches[r.Name] = r.Title ?? r.Name;
            }
            CurrentSettingsSingleton settings = new CurrentSettingsSingleton
            {
                missionDifficultyConfiguration = new MissionDifficultyConfiguration { researchConfig = new ResearchSettingsDefinition(items, mission.CompletedResearches) }
            };
            em.AddComponentData(em.CreateEntity(), settings);

            ResourceState.AsResourcesContainer = new ResourcesContainer(AmountsOf(save != null ? save.Stock : mission.Stock));
            GameState.ResearchesState.researchSpeed = mission.ResearchSpeed;
            ResearchesState.ResearchStateMap = new NativeParallelHashMap<int, ResearchState>(64, Allocator.Persistent);
            ResearchesState.OwnerStateMap = new NativeParallelHashMap<int, ResearchOwnerStateType>(16, Allocator.Persistent);
            GameStateUpdateTasksUtility.Storage = new GameStateArchetypesStorage { IsCreated = true };
            Research = _world.CreateSystem<ResearchSystem>();
            _cursor = _world.CreateSystem<GameCursorSystem>();
            PlayerInput = _world.CreateSystem<PlayerInputSystem>();
            if (save == null)
            {
                ResearchContainerSingleton.NewGameInitialize(Research, prefabs, settings);
            }
            else
            {
                LoadData data = new LoadData { LoadedData = new LoadedGameData { saveVersion = save.SaveVersion, research = save.Research } };
                ResearchContainerSingleton.LoadGameInitialize(Research, prefabs, settings, ref data);
            }
            foreach (int building in mission.CompletedBuildings) Container.CompleteBuildings.Add(building);

            _root = new GameObject("Research UI");
            Fanfare = _root.AddComponent<ResearchFanfare>();
            _hint = _root.AddComponent<ResearchHint>();
            _panel = _root.AddComponent<ResearchPanel>();
            _info = _root.AddComponent<ResearchInfoPanel>();
            _indicator = _root.AddComponent<ResearchIndicator>();
            _button = _root.AddComponent<ResearchCloseButton>();
            _current = _root.AddComponent<ResearchCurrentItem>();
            Items.Clear();
            foreach (ResearchItem item in items)
            {
                Items.Add(_root.AddComponent<ResearchItemBehaviour>());
                Items[Items.Count - 1].StartInit(item.researchSetting.id, item.researchName);
            }
            Research.StartRunning();
            _cursor.StartRunning();
            PlayerInput.StartRunning();
            QueueUiRefresh();
            InstallLoop();
        }

        private static int[] AmountsOf(Dictionary<string, int> named)
        {
            int[] amounts = new int[ResourcesContainer.Names.Length];
            foreach (KeyValuePair<string, int> pair in named ?? new Dictionary<string, int>())
            {
                int index = Array.IndexOf(ResourcesContainer.Names, pair.Key);
                if (index < 0) throw new ArgumentException("Unknown resource '" + pair.Key + "'; known: " + string.Join(", ", ResourcesContainer.Names));
                amounts[index] = pair.Value;
            }
            return amounts;
        }

        private static void QueueUiRefresh()
        {
            EntityCommandBuffer buffer = new EntityCommandBuffer(Allocator.Temp);
            GameStateUpdateTasksUtility.GetArchetypeStorage().UpdateGameState(buffer, GameStateUpdateTaskType.Resources);
            GameStateUpdateTasksUtility.GetArchetypeStorage().UpdateGameState(buffer, GameStateUpdateTaskType.Researches);
            buffer.Playback(_world.EntityManager);
            buffer.Dispose();
        }

        // One frame of the game world.
        private static void Step()
        {
            if (Research == null || !Research.IsRunning) return;
            Research.Update();
            UpdateResearchStateJob.Run(Research);
            UpdateResearchOwnerStateJob.Run(Research);
            ConsumeUiTasks();
            _cursor.Update();
            PlayerInput.Update();
        }

        // Takes the queued game-state update tasks and refreshes the research UI they concern.
        private static void ConsumeUiTasks()
        {
            EntityManager em = _world.EntityManager;
            bool refresh = false;
            NativeArray<Entity> all = em.GetAllEntities();
            for (int i = 0; i < all.Length; i++)
            {
                if (!em.HasComponent<GameStateUpdateTask>(all[i])) continue;
                GameStateUpdateTaskType type = em.GetComponentData<GameStateUpdateTask>(all[i]).type;
                refresh |= type == GameStateUpdateTaskType.Resources || type == GameStateUpdateTaskType.Researches || type == GameStateUpdateTaskType.ResearchOwners;
                em.DestroyEntity(all[i]);
            }
            if (!refresh) return;
            UiRefreshes++;
            foreach (ResearchItemBehaviour item in Items) item.UpdateFullHint();
            _panel.UpdateCurrentResearch();
            _info.Show();
            _indicator.GameStateUpdateConsume();
            _button.UpdateView();
            _current.UpdateHint();
        }
    }

    // What a finished research plays: coroutines of every kind the game uses, logged with times.
    public class ResearchFanfare : MonoBehaviour
    {
        public readonly List<string> Log = new List<string>();

        public void Play(string research)
        {
            IEnumerator glow = Pulse(research + ": glow", 0.4f);
            StartCoroutine(glow);
            Coroutine banner = StartCoroutine(Pulse(research + ": banner", 0.3f));
            StartCoroutine(Fanfare(research, glow, banner));
        }

        private void Note(string text)
        {
            Log.Add(Time.time.ToString("0.00", CultureInfo.InvariantCulture) + "s " + text);
            if (Log.Count > 40) Log.RemoveAt(0);
        }

        private IEnumerator Fanfare(string research, IEnumerator glow, Coroutine banner)
        {
            Note(research + ": fanfare starts");
            yield return null;
            yield return new WaitForSeconds(0.5f);
            yield return Pulse(research + ": drums", 0f, 2);
            yield return StartCoroutine(Pulse(research + ": trumpets", 0.25f, 1));
            yield return new WaitFrames(3);
            StopCoroutine(glow);
            StopCoroutine(banner);
            Note(research + ": fanfare ends, glow and banner stopped");
        }

        private IEnumerator Pulse(string what, float every, int times = int.MaxValue)
        {
            for (int i = 1; i <= times; i++)
            {
                Note(what + " " + i);
                yield return new WaitForSeconds(every);
            }
        }

        private sealed class WaitFrames : CustomYieldInstruction
        {
            private readonly int _until;

            public WaitFrames(int frames) { _until = Time.frameCount + frames; }

            public override bool keepWaiting => Time.frameCount < _until;
        }
    }
}
