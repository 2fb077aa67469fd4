// Stand-in for the game's state layer: resources, the research and owner-building state maps
// its UI reads, the jobs that fill them, the game-state update tasks that make the UI refresh,
// and the cursor and player-input systems.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Components.SharedContainerSingletons;
using Components.SingletonComponents;
using Components.Structs;
using Systems.GameStateSystems;
using Systems.GameStateSystems.GameState;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Systems.GameStateSystems.GameState
{
    public enum ResearchState { Completed, Locked, NoParentAvailable, LockedNoParent, Researching, Appropriate, ResourcesNotAppropriate }

    public enum ResearchOwnerStateType { Locked, AvailableResearch, Researching }

    public static class ResearchesState
    {
        public static NativeParallelHashMap<int, ResearchState> ResearchStateMap;
        public static NativeParallelHashMap<int, ResearchOwnerStateType> OwnerStateMap;
    }

    // The stock, one amount per resource in Names order.
    public struct ResourcesContainer
    {
        public static readonly string[] Names = { "food", "wood", "stone", "iron", "gold", "people", "souls", "bones", "spirit", "allowance", "spreader", "deathMetal" };
        private readonly int[] _amounts;

        public ResourcesContainer(int[] amounts) { _amounts = (int[])amounts.Clone(); }

        public int this[int index] => _amounts[index];
        public ResourcesContainer Increment(PriceBaseData price) { return Add(price, 1); }
        public ResourcesContainer Decrement(PriceBaseData price) { return Add(price, -1); }

        public bool Enough(PriceBaseData price)
        {
            int[] cost = Amounts(price);
            for (int i = 0; i < cost.Length; i++)
            {
                if (_amounts[i] < cost[i]) return false;
            }
            return true;
        }

        private ResourcesContainer Add(PriceBaseData price, int sign)
        {
            int[] cost = Amounts(price);
            int[] sum = (int[])_amounts.Clone();
            for (int i = 0; i < sum.Length; i++) sum[i] += sign * cost[i];
            return new ResourcesContainer(sum);
        }

        // The nonzero amounts, e.g. "food 100, wood 50", or "none".
        public override string ToString()
        {
            List<string> parts = new List<string>();
            for (int i = 0; i < _amounts.Length; i++)
            {
                if (_amounts[i] != 0) parts.Add(Names[i] + " " + _amounts[i]);
            }
            return parts.Count > 0 ? string.Join(", ", parts) : "none";
        }

        public static int[] Amounts(PriceBaseData p)
        {
            return new[] { p.foodPrice, p.woodPrice, p.stonePrice, p.ironPrice, p.moneyPrice, p.peoplePrice, p.soulsPrice,
                p.bonesPrice, p.spiritPrice, p.allowancePrice, p.spreaderPrice, p.deathMetalPrice };
        }

        public static PriceBaseData Price(int[] a)
        {
            return new PriceBaseData { foodPrice = a[0], woodPrice = a[1], stonePrice = a[2], ironPrice = a[3], moneyPrice = a[4], peoplePrice = a[5],
                soulsPrice = a[6], bonesPrice = a[7], spiritPrice = a[8], allowancePrice = a[9], spreaderPrice = a[10], deathMetalPrice = a[11] };
        }
    }

    public static class ResourceState
    {
        public static ResourcesContainer AsResourcesContainer { get; set; } = new ResourcesContainer(new int[ResourcesContainer.Names.Length]);
    }
}

namespace Systems.GameStateSystems
{
    public enum GameStateUpdateTaskType { Resources, ResearchCategory, Researches, ResearchOwners, Buildings }

    // An entity carrying this asks the UI to refresh that part of the game state.
    public struct GameStateUpdateTask { public GameStateUpdateTaskType type; }

    public struct GameStateArchetypesStorage
    {
        public bool IsCreated { get; internal set; }

        public void UpdateGameState(EntityCommandBuffer buffer, GameStateUpdateTaskType type)
        {
            buffer.AddComponent(buffer.CreateEntity(), new GameStateUpdateTask { type = type });
        }
    }

    public static class UpdateResearchStateJob
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(SystemBase system)
        {
            ResearchContainer c = system.GetSingleton<ResearchContainerSingleton>().Container;
            NativeParallelHashMap<int, ResearchState> map = ResearchesState.ResearchStateMap;
            int current = c.CurrentResearchId.Value;
            Components.Structs.GameState.ResearchesState.currentResearchId = current;
            map.Clear();
            NativeArray<int> ids = c.ResearchSettingMap.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < ids.Length; i++)
            {
                ResearchSetting s = c.ResearchSettingMap[ids[i]];
                ResearchState state;
                if (c.CompleteResearches.Contains(s.id)) state = ResearchState.Completed;
                else if (!c.CompleteBuildings.Contains(s.ownerObjectId)) state = ResearchState.Locked;
                else if (s.parentId >= 0 && !c.ResearchSettingMap.ContainsKey(s.parentId)) state = ResearchState.NoParentAvailable;
                else if (s.parentId >= 0 && !c.CompleteResearches.Contains(s.parentId)) state = ResearchState.LockedNoParent;
                else if (current == s.id) state = ResearchState.Researching;
                else state = ResourceState.AsResourcesContainer.Enough(s.price) ? ResearchState.Appropriate : ResearchState.ResourcesNotAppropriate;
                map[s.id] = state;
            }
            ids.Dispose();
        }
    }

    // Owner building: Researching while one of its research runs, AvailableResearch while one
    // can still be done there, else Locked.
    public static class UpdateResearchOwnerStateJob
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Run(SystemBase system)
        {
            ResearchContainer c = system.GetSingleton<ResearchContainerSingleton>().Container;
            NativeParallelHashMap<int, ResearchOwnerStateType> map = ResearchesState.OwnerStateMap;
            map.Clear();
            NativeArray<int> ids = c.ResearchSettingMap.GetKeyArray(Allocator.Temp);
            for (int i = 0; i < ids.Length; i++)
            {
                ResearchSetting s = c.ResearchSettingMap[ids[i]];
                ResearchOwnerStateType state;
                map.TryGetValue(s.ownerObjectId, out state);
                if (c.CurrentResearchId.Value == s.id) state = ResearchOwnerStateType.Researching;
                else if (state == ResearchOwnerStateType.Locked && c.CompleteBuildings.Contains(s.ownerObjectId) && !c.CompleteResearches.Contains(s.id)
                    && (s.parentId < 0 || c.CompleteResearches.Contains(s.parentId))) state = ResearchOwnerStateType.AvailableResearch;
                map[s.ownerObjectId] = state;
            }
            ids.Dispose();
        }
    }
}

namespace Systems
{
    // In build mode the game keeps the cursor inside the window every frame.
    public class GameCursorSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override void OnUpdate()
        {
            Cursor.lockState = CursorLockMode.Confined;
            Cursor.visible = true;
        }
    }
}

namespace Systems.InputSystems
{
    // Zooms the camera with the mouse wheel and asks the event system whether the pointer is over
    // UI, so world clicks and hover highlights stay off the UI.
    public class PlayerInputSystem : SystemBase
    {
        public float CameraZoom = 20f;
        public bool PointerOverUi;

        protected override void OnUpdate()
        {
            // A game built without the old input manager does not read the wheel through Input.
            if (Engine.InputEnabled) UpdateCameraZoom();
            HandleClick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCameraZoom()
        {
            Vector2 scroll = Input.mouseScrollDelta;
            CameraZoom = Mathf.Clamp(CameraZoom - scroll.y * 2f, 5f, 60f);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void HandleClick()
        {
            PointerOverUi = EventSystem.current.IsPointerOverGameObject();
        }
    }
}

namespace Utility
{
    public static class GameStateUpdateTasksUtility
    {
        internal static GameStateArchetypesStorage Storage;

        public static GameStateArchetypesStorage GetArchetypeStorage() { return Storage; }
    }

    public static class LocalizationStrings
    {
        internal static readonly Dictionary<string, string> Researches = new Dictionary<string, string>();

        public static string GetResearchesString(string key)
        {
            return key != null && Researches.TryGetValue(key, out string text) ? text : key;
        }
    }
}

namespace Utility.NativeContainers
{
    public static class SharedNativeContainersUtility
    {
        // The name of a job that never completes (the host's `jobfault on`), else null.
        public static string StuckJob;

        // Would wait for the jobs that use the container; there are no jobs here unless one is stuck.
        public static void CompleteDependencies<T>(SystemBase system) where T : struct
        {
            if (StuckJob != null) throw new System.InvalidOperationException("The job " + StuckJob + " still writes to " + typeof(T).Name + ".");
        }
    }
}
