// Stand-in for Unity.Entities: one plain world of entities holding component structs, systems
// with start/stop/update callbacks, a command buffer played back later, and blob references.
// Jobs do not exist here, so completing them does nothing.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>
    /// EntityManager keeps each entity's components in a dictionary keyed by type. Systems run
    /// OnUpdate only between StartRunning and StopRunning. GetSingleton scans every entity and
    /// throws unless exactly one of them holds the component.
    /// </summary>
    public struct Entity : IEquatable<Entity>
    {
        public int Index;

        public bool Equals(Entity other) { return Index == other.Index; }
        public override int GetHashCode() { return Index; }
    }

    public sealed class EntityManager
    {
        private readonly Dictionary<Entity, Dictionary<Type, object>> _entities = new Dictionary<Entity, Dictionary<Type, object>>();
        private int _next;

        public Entity CreateEntity()
        {
            Entity entity = new Entity { Index = ++_next };
            _entities[entity] = new Dictionary<Type, object>();
            return entity;
        }

        public void DestroyEntity(Entity entity) { _entities.Remove(entity); }
        public bool Exists(Entity entity) { return _entities.ContainsKey(entity); }
        public bool HasComponent<T>(Entity entity) { return _entities.TryGetValue(entity, out var c) && c.ContainsKey(typeof(T)); }
        public T GetComponentData<T>(Entity entity) where T : struct { return (T)_entities[entity][typeof(T)]; }
        public void AddComponentData<T>(Entity entity, T data) where T : struct { _entities[entity][typeof(T)] = data; }
        public NativeArray<Entity> GetAllEntities(Allocator allocator = Allocator.Temp) { return new NativeArray<Entity>(new List<Entity>(_entities.Keys).ToArray(), allocator); }
        public void CompleteAllJobs() { }
    }

    public sealed class World
    {
        public readonly EntityManager EntityManager = new EntityManager();

        public T CreateSystem<T>() where T : SystemBase, new()
        {
            // The new system is not registered with the world, unlike Unity, where CreateSystem
            // adds it to the world's systems.
            return new T { World = this };
        }
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }
        public EntityManager EntityManager => World.EntityManager;
        public bool IsRunning { get; private set; }

        protected virtual void OnStartRunning() { }
        protected virtual void OnStopRunning() { }
        protected abstract void OnUpdate();

        public void StartRunning()
        {
            if (IsRunning) return;
            IsRunning = true;
            OnStartRunning();
        }

        public void StopRunning()
        {
            if (!IsRunning) return;
            IsRunning = false;
            OnStopRunning();
        }

        public void Update()
        {
            if (IsRunning) OnUpdate();
        }

        public T GetSingleton<T>() where T : struct
        {
            List<T> found = new List<T>();
            NativeArray<Entity> all = EntityManager.GetAllEntities();
            for (int i = 0; i < all.Length; i++)
            {
                if (EntityManager.HasComponent<T>(all[i])) found.Add(EntityManager.GetComponentData<T>(all[i]));
            }
            if (found.Count != 1) throw new InvalidOperationException("GetSingleton<" + typeof(T).Name + "> found " + found.Count + " entities");
            return found[0];
        }
    }

    // Records entity creations and components and applies them on Playback; an entity it creates
    // is a placeholder (negative index) until then.
    public struct EntityCommandBuffer
    {
        private List<Action<EntityManager, Dictionary<int, Entity>>> _commands;

        public EntityCommandBuffer(Allocator allocator) { _commands = new List<Action<EntityManager, Dictionary<int, Entity>>>(); }

        public Entity CreateEntity()
        {
            Entity placeholder = new Entity { Index = -1 - _commands.Count };
            _commands.Add((em, created) => created[placeholder.Index] = em.CreateEntity());
            return placeholder;
        }

        public void AddComponent<T>(Entity entity, T data) where T : struct
        {
            _commands.Add((em, created) => em.AddComponentData(entity.Index < 0 ? created[entity.Index] : entity, data));
        }

        public void Playback(EntityManager entityManager)
        {
            Dictionary<int, Entity> created = new Dictionary<int, Entity>();
            foreach (var command in _commands) command(entityManager, created);
            _commands.Clear();
        }

        public void Dispose() { _commands = null; }
    }

    public struct BlobAssetReference<T> where T : struct
    {
        private sealed class Blob { public T Value; }
        private Blob _blob;

        public static BlobAssetReference<T> Create(T value) { return new BlobAssetReference<T> { _blob = new Blob { Value = value } }; }

        public bool IsCreated => _blob != null;
        public ref T Value => ref _blob.Value;
    }
}
