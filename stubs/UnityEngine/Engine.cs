// Stand-in for the Unity player loop, clock and log: Engine.RunFrame runs one frame in Unity's order on a simulated
// clock, and the console host feeds input and reads the recorded IMGUI pass through Engine. Time and Debug live here too.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // One label or button drawn in the last Repaint pass, with GUI.color's alpha at the time.
    public sealed class GuiEntry
    {
        public readonly string Kind;
        public readonly string Text;
        public readonly float Alpha;

        public GuiEntry(string kind, string text, float alpha) { Kind = kind; Text = text; Alpha = alpha; }
    }

    // A queued click (Text, optional Row) or drag; Taken turns true when a button or window took it.
    public sealed class GuiAction
    {
        public string Text;
        public string Row;
        public bool Taken;
    }

    public static class Engine
    {
        internal const int BetweenFrames = 0, InFrame = 1, EndOfFrame = 2;

        public static float FrameSeconds = 1f / 60f;
        // False: every Input member throws InvalidOperationException.
        public static bool InputEnabled = true;
        public static int ScreenWidth = 1920, ScreenHeight = 1080;
        // Screen pixels, origin bottom-left (as Input.mousePosition).
        public static Vector2 MousePosition;
        public static IReadOnlyList<GuiEntry> LastPass { get; private set; } = new List<GuiEntry>();
        // Where each GUI.Window id was last placed.
        public static readonly Dictionary<int, Rect> WindowRects = new Dictionary<int, Rect>();
        public static IReadOnlyList<GameObject> Objects { get { return objects; } }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static Vector2 scroll;
        internal static int stage, frameCount, fixedSteps;
        internal static double time, unscaledTime, fixedTime;
        internal static float delta, unscaledDelta;
        internal static bool inFixed;

        private static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly List<KeyCode[]> Presses = new List<KeyCode[]>(), Releases = new List<KeyCode[]>();
        private static readonly List<Event> QueuedEvents = new List<Event>();
        private static float _queuedScroll;

        // Main key and modifiers go down next frame (GetKeyDown, IMGUI KeyDown) and up the frame after.
        public static void PressKey(KeyCode main, params KeyCode[] modifiers)
        {
            KeyCode[] keys = new KeyCode[1 + modifiers.Length];
            keys[0] = main;
            Array.Copy(modifiers, 0, keys, 1, modifiers.Length);
            Presses.Add(keys);
        }

        // Input.mouseScrollDelta.y = dy for the next frame, plus an IMGUI ScrollWheel event (delta.y = -dy).
        public static void ScrollOnce(float dy) { _queuedScroll += dy; }

        // The first button drawn with this text (after a label or button reading row, if given) in the next frame's
        // IMGUI pass returns true.
        public static GuiAction Click(string text, string row = null)
        {
            GuiAction action = new GuiAction { Text = text, Row = row };
            QueuedEvents.Add(new Event { type = EventType.MouseUp, action = action });
            return action;
        }

        // Moves the first window whose function calls GUI.DragWindow by dx, dy GUI units in the next frame.
        public static GuiAction Drag(float dx, float dy)
        {
            GuiAction action = new GuiAction();
            QueuedEvents.Add(new Event { type = EventType.MouseDrag, delta = new Vector2(dx, dy), action = action });
            return action;
        }

        public static void Quit()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (!mb.destroyed && mb.awoken) mb.Send(Message.OnApplicationQuit);
        }

        public static void ResetPlayerLoop() { LowLevel.PlayerLoop.Reset(); }

        // FixedUpdate steps, Start/Update, PlayerLoop Update phase, coroutines, LateUpdate, IMGUI, end of frame, destroys.
        public static void RunFrame()
        {
            frameCount++;
            stage = InFrame;
            unscaledDelta = FrameSeconds;
            delta = FrameSeconds * Time.timeScale;
            unscaledTime += unscaledDelta;
            time += delta;
            List<Event> events = FeedInput();

            while (Time.fixedDeltaTime > 0f && fixedTime + Time.fixedDeltaTime <= time)
            {
                fixedTime += Time.fixedDeltaTime;
                RunStarts();
                inFixed = true;
                Broadcast(Message.FixedUpdate);
                fixedSteps++;
                PollCoroutines(Coroutine.FixedStage);
                inFixed = false;
            }
            RunStarts();
            Broadcast(Message.Update);
            LowLevel.PlayerLoop.RunUpdatePhase();
            PollCoroutines(Coroutine.UpdateStage);
            Broadcast(Message.LateUpdate);
            RunGui(events);
            stage = EndOfFrame;
            PollCoroutines(Coroutine.EndOfFrameStage);
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            stage = BetweenFrames;
        }

        internal static void QueueDestroy(Object o)
        {
            if (!PendingDestroy.Contains(o)) PendingDestroy.Add(o);
        }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            GameObject go = o as GameObject;
            if (!ReferenceEquals(go, null))
            {
                foreach (Component c in go.components.ToArray()) DestroyNow(c);
                objects.Remove(go);
            }
            MonoBehaviour mb = o as MonoBehaviour;
            if (!ReferenceEquals(mb, null))
            {
                mb.StopAllCoroutinesCore();
                if (mb.awoken) mb.Send(Message.OnDestroy);
                behaviours.Remove(mb);
            }
            Component comp = o as Component;
            if (!ReferenceEquals(comp, null)) comp.gameObject.components.Remove(comp);
            o.destroyed = true;
        }

        private static bool Runs(MonoBehaviour mb) { return mb.started && mb.isActiveAndEnabled; }

        private static void RunStarts()
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb.started || !mb.awoken || !mb.isActiveAndEnabled) continue;
                mb.started = true;
                mb.Send(Message.Start);
            }
        }

        private static void Broadcast(Message message)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (Runs(mb)) mb.Send(message);
        }

        private static void PollCoroutines(int pollStage)
        {
            foreach (Coroutine c in coroutines.ToArray()) c.Poll(pollStage);
        }

        // Releases last frame's keys, presses the queued ones and returns this frame's IMGUI input events.
        private static List<Event> FeedInput()
        {
            List<Event> events = new List<Event>();
            down.Clear();
            up.Clear();
            foreach (KeyCode[] keys in Releases)
            {
                foreach (KeyCode k in keys) { held.Remove(k); up.Add(k); }
                events.Add(KeyEvent(EventType.KeyUp, keys));
            }
            Releases.Clear();
            foreach (KeyCode[] keys in Presses)
            {
                foreach (KeyCode k in keys) { held.Add(k); down.Add(k); }
                events.Add(KeyEvent(EventType.KeyDown, keys));
                Releases.Add(keys);
            }
            Presses.Clear();
            scroll = new Vector2(0f, _queuedScroll);
            if (_queuedScroll != 0f) events.Add(new Event { type = EventType.ScrollWheel, delta = new Vector2(0f, -_queuedScroll) });
            _queuedScroll = 0f;
            events.AddRange(QueuedEvents);
            QueuedEvents.Clear();
            return events;
        }

        private static Event KeyEvent(EventType type, KeyCode[] keys)
        {
            Event e = new Event { type = type, keyCode = keys[0] };
            List<KeyCode> k = new List<KeyCode>(keys);
            e.control = k.Contains(KeyCode.LeftControl) || k.Contains(KeyCode.RightControl);
            e.shift = k.Contains(KeyCode.LeftShift) || k.Contains(KeyCode.RightShift);
            e.alt = k.Contains(KeyCode.LeftAlt) || k.Contains(KeyCode.RightAlt) || k.Contains(KeyCode.AltGr);
            e.command = k.Contains(KeyCode.LeftCommand) || k.Contains(KeyCode.RightCommand) || k.Contains(KeyCode.LeftWindows) || k.Contains(KeyCode.RightWindows);
            return e;
        }

        // Layout, each input event, Repaint: every running behaviour's OnGUI sees each of them as Event.current.
        private static void RunGui(List<Event> input)
        {
            List<Event> events = new List<Event>();
            events.Add(new Event { type = EventType.Layout });
            events.AddRange(input);
            events.Add(new Event { type = EventType.Repaint });
            List<GuiEntry> record = new List<GuiEntry>();
            Vector2 mouse = new Vector2(MousePosition.x, ScreenHeight - MousePosition.y);
            foreach (Event e in events)
            {
                e.mousePosition = mouse;
                GUI.BeginEvent(e.type == EventType.Repaint ? record : null);
                foreach (MonoBehaviour mb in behaviours.ToArray())
                {
                    if (!Runs(mb) || !mb.Has(Message.OnGUI)) continue;
                    Event.current = e;
                    GUI.BeginCall();
                    mb.Send(Message.OnGUI);
                    GUI.EndCall(mb);
                }
                Event.current = null;
            }
            GUI.BeginEvent(null);
            LastPass = record;
        }
    }

    // The simulated clock: each Engine.RunFrame advances it by Engine.FrameSeconds (scaled by timeScale for time).
    public static class Time
    {
        public static int frameCount { get { return Engine.frameCount; } }
        public static float time { get { return (float)Engine.time; } }
        public static float deltaTime { get { return Engine.inFixed ? fixedDeltaTime : Engine.delta; } }
        public static float unscaledTime { get { return (float)Engine.unscaledTime; } }
        public static float unscaledDeltaTime { get { return Engine.unscaledDelta; } }
        public static float realtimeSinceStartup { get { return (float)Engine.unscaledTime; } }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
    }

    // Writes to stdout, so the host's transcript keeps its order.
    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Unity] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Unity warning] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Unity error] " + message); }
        public static void LogException(Exception exception) { Console.WriteLine("[Unity exception] " + exception); }
    }
}
