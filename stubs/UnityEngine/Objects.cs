// Stand-in for Unity's object model (Object, GameObject, Component, Behaviour, MonoBehaviour): no scenes, transforms
// or hierarchy. Engine keeps the live objects and sends the behaviours' message methods (Awake, Start, Update, ...),
// found by name like Unity does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        private string _name;

        public virtual string name { get { return _name; } set { _name = value; } }
        public HideFlags hideFlags { get; set; }

        // Takes effect at the end of the current (or next) frame, see Engine.RunFrame.
        public static void Destroy(Object obj)
        {
            if (Alive(obj)) Engine.QueueDestroy(obj);
        }

        // There are no scenes to unload, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        private static bool Alive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

        // Unity's null semantics: a destroyed object equals null and converts to false.
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return Alive(o); }
        public override bool Equals(object other) { return (other == null || other is Object) && this == (other as Object); }
        public override int GetHashCode() { return base.GetHashCode(); }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.objects.Add(this);
        }

        public bool activeSelf { get { return _active; } }
        public bool activeInHierarchy { get { return _active && !destroyed; } }

        // Deactivating stops the coroutines of its behaviours; activating wakes behaviours added while inactive.
        public void SetActive(bool value)
        {
            if (_active == value || destroyed) return;
            _active = value;
            foreach (Component c in components.ToArray())
            {
                MonoBehaviour mb = c as MonoBehaviour;
                if (ReferenceEquals(mb, null)) continue;
                if (value) mb.Wake();
                else mb.StopAllCoroutinesCore();
            }
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        // Awake runs in here when the object is active.
        public Component AddComponent(Type componentType)
        {
            if (destroyed) return null;
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            MonoBehaviour mb = c as MonoBehaviour;
            if (!ReferenceEquals(mb, null))
            {
                Engine.behaviours.Add(mb);
                if (_active) mb.Wake();
            }
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (!c.destroyed && c is T found) return found;
            return default(T);
        }

        // Any live object with that name, active or not (Unity's own Find sees active objects only).
        public static GameObject Find(string name)
        {
            foreach (GameObject go in Engine.objects)
                if (!go.destroyed && go.name == name) return go;
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return ReferenceEquals(gameObject, null) ? base.name : gameObject.name; }
            set { if (ReferenceEquals(gameObject, null)) base.name = value; else gameObject.name = value; }
        }

        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return enabled && !destroyed && gameObject.activeInHierarchy; } }
    }

    internal enum Message { Awake, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnApplicationQuit, OnDestroy }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<Type, MethodInfo[]> MessageCache = new Dictionary<Type, MethodInfo[]>();
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        // Runs the routine up to its first yield at once and returns its handle (null when the object is inactive).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Coroutine.Start(this, routine);
        }

        // Stops the coroutine that was started with this same IEnumerator object.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCoroutine(IEnumerator routine)
        {
            if (routine == null) return;
            foreach (Coroutine c in coroutines)
            {
                if (ReferenceEquals(c.root, routine)) { c.Stop(); return; }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && ReferenceEquals(routine.owner, this)) routine.Stop();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopAllCoroutines()
        {
            StopAllCoroutinesCore();
        }

        internal void StopAllCoroutinesCore()
        {
            foreach (Coroutine c in coroutines.ToArray()) c.Stop();
        }

        internal void Wake()
        {
            if (awoken) return;
            awoken = true;
            Send(Message.Awake);
        }

        internal bool Has(Message message) { return MessagesOf(GetType())[(int)message] != null; }

        // Calls the message method if the type has one; an exception is logged and the frame goes on, as in Unity.
        // A message returning IEnumerator (Start, typically) runs as a coroutine.
        internal void Send(Message message)
        {
            MethodInfo method = MessagesOf(GetType())[(int)message];
            if (method == null) return;
            try
            {
                IEnumerator routine = method.Invoke(this, null) as IEnumerator;
                if (routine != null) Coroutine.Start(this, routine);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        // Looked up once per type: any visibility, parameterless, the most derived declaration wins.
        private static MethodInfo[] MessagesOf(Type type)
        {
            MethodInfo[] found;
            if (MessageCache.TryGetValue(type, out found)) return found;
            string[] names = Enum.GetNames(typeof(Message));
            found = new MethodInfo[names.Length];
            const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (int i = 0; i < names.Length; i++)
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && found[i] == null; t = t.BaseType)
                    found[i] = t.GetMethod(names[i], Flags, null, Type.EmptyTypes, null);
            MessageCache[type] = found;
            return found;
        }
    }
}
