// Stand-in for Unity's low-level player loop: a tree of PlayerLoopSystem structs, copied in and out like Unity's.
// Engine.RunFrame calls the update delegates found under the Update phase every frame, after the behaviours' Update.
using System;
using Phase = UnityEngine.PlayerLoop;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        private static PlayerLoopSystem _current = GetDefaultPlayerLoop();

        // A root with the phases, each with an empty subsystem list.
        public static PlayerLoopSystem GetDefaultPlayerLoop()
        {
            Type[] phases =
            {
                typeof(Phase.Initialization), typeof(Phase.EarlyUpdate), typeof(Phase.FixedUpdate), typeof(Phase.PreUpdate),
                typeof(Phase.Update), typeof(Phase.PreLateUpdate), typeof(Phase.PostLateUpdate)
            };
            PlayerLoopSystem[] list = new PlayerLoopSystem[phases.Length];
            for (int i = 0; i < phases.Length; i++)
                list[i] = new PlayerLoopSystem { type = phases[i], subSystemList = new PlayerLoopSystem[0] };
            return new PlayerLoopSystem { subSystemList = list };
        }

        // Edits to a fetched loop count only once it is passed to SetPlayerLoop.
        public static PlayerLoopSystem GetCurrentPlayerLoop() { return Copy(_current); }
        public static void SetPlayerLoop(PlayerLoopSystem loop) { _current = Copy(loop); }

        internal static void Reset() { _current = GetDefaultPlayerLoop(); }

        private static PlayerLoopSystem Copy(PlayerLoopSystem system)
        {
            if (system.subSystemList == null) return system;
            PlayerLoopSystem[] list = new PlayerLoopSystem[system.subSystemList.Length];
            for (int i = 0; i < list.Length; i++) list[i] = Copy(system.subSystemList[i]);
            system.subSystemList = list;
            return system;
        }

        internal static void RunUpdatePhase()
        {
            PlayerLoopSystem root = _current;
            if (root.subSystemList == null) return;
            foreach (PlayerLoopSystem phase in root.subSystemList)
                if (phase.type == typeof(Phase.Update)) RunChildren(phase);
        }

        // Depth first, in list order: each system's delegate, then its own subsystems.
        private static void RunChildren(PlayerLoopSystem system)
        {
            if (system.subSystemList == null) return;
            foreach (PlayerLoopSystem child in system.subSystemList)
            {
                if (child.updateDelegate != null)
                {
                    try { child.updateDelegate(); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
                RunChildren(child);
            }
        }
    }
}

namespace UnityEngine.PlayerLoop
{
    // Marker types naming the phases of the default player loop.
    public struct Initialization { }
    public struct EarlyUpdate { }
    public struct FixedUpdate { }
    public struct PreUpdate { }
    public struct Update { }
    public struct PreLateUpdate { }
    public struct PostLateUpdate { }
}
