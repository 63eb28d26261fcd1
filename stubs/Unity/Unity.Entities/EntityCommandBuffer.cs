// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    public enum PlaybackPolicy
    {
        SinglePlayback,
        MultiPlayback,
    }

    /// <summary>Records structural changes and plays them back later, in the order they were recorded.</summary>
    public struct EntityCommandBuffer : IDisposable
    {
        private sealed class Commands
        {
            public readonly List<Action<EntityManager, PlaybackMap>> List = new List<Action<EntityManager, PlaybackMap>>();
            public int Deferred;
            public bool PlayedBack;
            public PlaybackPolicy Policy;
        }

        private Commands commands;

        /// <summary>
        /// The allocator argument is ignored. Commands live in a managed list instead of the native
        /// memory Unity allocates with it.
        /// </summary>
        public EntityCommandBuffer(Allocator allocator, PlaybackPolicy playbackPolicy = PlaybackPolicy.SinglePlayback)
        {
            commands = new Commands { Policy = playbackPolicy };
        }

        public bool IsCreated => commands != null;

        private void Record(Action<EntityManager, PlaybackMap> command)
        {
            if (commands == null) throw new InvalidOperationException("The EntityCommandBuffer has not been created.");
            commands.List.Add(command);
        }

        private static T Fix<T>(T value, PlaybackMap map) => EntityRemap.HasEntities(typeof(T)) ? (T)EntityRemap.Remap(value, map.Map) : value;

        private Entity Defer(Func<EntityManager, Entity> create)
        {
            int index = commands.Deferred++;
            var deferred = new Entity { Index = -index - 1, Version = -1 };
            Record((manager, map) => map.Created[deferred] = create(manager));
            return deferred;
        }

        public Entity CreateEntity() => Defer(m => m.CreateEntity());
        public Entity CreateEntity(EntityArchetype archetype) => Defer(m => m.CreateEntity(archetype));
        public Entity Instantiate(Entity prefab) => Defer((m) => m.Instantiate(prefab));

        public void DestroyEntity(Entity entity) => Record((m, map) => m.DestroyEntity(map.Map(entity)));

        public void AddComponent<T>(Entity entity) where T : struct => Record((m, map) => m.AddComponent<T>(map.Map(entity)));
        public void AddComponent(Entity entity, ComponentType type) => Record((m, map) => m.AddComponent(map.Map(entity), type));
        public void AddComponent(Entity entity, ComponentTypeSet types) => Record((m, map) => m.AddComponent(map.Map(entity), types));

        public void AddComponent<T>(Entity entity, T value) where T : struct, IComponentData => Record((m, map) =>
        {
            var target = map.Map(entity);
            m.AddComponent<T>(target);
            m.SetComponentData(target, Fix(value, map));
        });

        public void SetComponent<T>(Entity entity, T value) where T : struct, IComponentData => Record((m, map) => m.SetComponentData(map.Map(entity), Fix(value, map)));

        internal void AddComponentObject(Entity entity, object value) => Record((m, map) => m.AddComponentObject(map.Map(entity), value));

        public void RemoveComponent<T>(Entity entity) => Record((m, map) => m.RemoveComponent<T>(map.Map(entity)));
        public void RemoveComponent(Entity entity, ComponentType type) => Record((m, map) => m.RemoveComponent(map.Map(entity), type));
        public void RemoveComponent(Entity entity, ComponentTypeSet types) => Record((m, map) => m.RemoveComponent(map.Map(entity), types));

        public void SetComponentEnabled<T>(Entity entity, bool value) => Record((m, map) => m.SetComponentEnabled<T>(map.Map(entity), value));
        public void SetComponentEnabled(Entity entity, ComponentType type, bool value) => Record((m, map) => m.SetComponentEnabled(map.Map(entity), type, value));

        public void AddSharedComponent<T>(Entity entity, T value) where T : struct, ISharedComponentData => Record((m, map) => m.AddSharedComponent(map.Map(entity), value));
        public void SetSharedComponent<T>(Entity entity, T value) where T : struct, ISharedComponentData => Record((m, map) => m.SetSharedComponent(map.Map(entity), value));

        /// <summary>A buffer filled now and given to the entity at playback, replacing any it had.</summary>
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            var data = new BufferData<T>();
            Record((m, map) =>
            {
                var buffer = m.AddBuffer<T>(map.Map(entity));
                for (int i = 0; i < data.Length; i++) buffer.Add(Fix(data.Items[i], map));
            });
            return new DynamicBuffer<T>(data);
        }

        public void AppendToBuffer<T>(Entity entity, T element) where T : struct, IBufferElementData => Record((m, map) => m.GetBuffer<T>(map.Map(entity)).Add(Fix(element, map)));

        public void Playback(EntityManager manager)
        {
            if (commands.PlayedBack && commands.Policy == PlaybackPolicy.SinglePlayback)
            {
                throw new InvalidOperationException("An EntityCommandBuffer with SinglePlayback can only be played back once.");
            }

            commands.PlayedBack = true;
            var map = new PlaybackMap();

            foreach (var command in commands.List.ToArray())
            {
                command(manager, map);
            }
        }

        /// <summary>The entities that deferred creations became at playback.</summary>
        private sealed class PlaybackMap
        {
            public readonly Dictionary<Entity, Entity> Created = new Dictionary<Entity, Entity>();

            public Entity Map(Entity entity) => entity.Index < 0 && Created.TryGetValue(entity, out var real) ? real : entity;
        }

        /// <summary>
        /// Dispose only drops the managed list, so any later recording throws. Unity's Dispose also
        /// frees the buffer's native memory.
        /// </summary>
        public void Dispose() => commands = null;

        public ParallelWriter AsParallelWriter() => new ParallelWriter(this);

        /// <summary>The recorder jobs use; each call takes a sort key first, and jobs here run one at a time.</summary>
        public struct ParallelWriter
        {
            private EntityCommandBuffer buffer;

            internal ParallelWriter(EntityCommandBuffer buffer)
            {
                this.buffer = buffer;
            }

            /// <summary>
            /// Every ParallelWriter method ignores sortKey and records into the shared list in call
            /// order, so playback follows recording order. Unity instead sorts parallel-writer
            /// commands by their sort key before playing them back.
            /// </summary>
            public Entity CreateEntity(int sortKey) => buffer.CreateEntity();
            public Entity Instantiate(int sortKey, Entity prefab) => buffer.Instantiate(prefab);
            public void DestroyEntity(int sortKey, Entity entity) => buffer.DestroyEntity(entity);
            public void AddComponent<T>(int sortKey, Entity entity) where T : struct => buffer.AddComponent<T>(entity);
            public void AddComponent(int sortKey, Entity entity, ComponentType type) => buffer.AddComponent(entity, type);
            public void AddComponent(int sortKey, Entity entity, ComponentTypeSet types) => buffer.AddComponent(entity, types);
            public void AddComponent<T>(int sortKey, Entity entity, T value) where T : struct, IComponentData => buffer.AddComponent(entity, value);
            public void SetComponent<T>(int sortKey, Entity entity, T value) where T : struct, IComponentData => buffer.SetComponent(entity, value);
            public void RemoveComponent<T>(int sortKey, Entity entity) => buffer.RemoveComponent<T>(entity);
            public void RemoveComponent(int sortKey, Entity entity, ComponentType type) => buffer.RemoveComponent(entity, type);
            public void SetComponentEnabled<T>(int sortKey, Entity entity, bool value) => buffer.SetComponentEnabled<T>(entity, value);
            public void SetSharedComponent<T>(int sortKey, Entity entity, T value) where T : struct, ISharedComponentData => buffer.SetSharedComponent(entity, value);
            public DynamicBuffer<T> AddBuffer<T>(int sortKey, Entity entity) where T : struct, IBufferElementData => buffer.AddBuffer<T>(entity);
            public void AppendToBuffer<T>(int sortKey, Entity entity, T element) where T : struct, IBufferElementData => buffer.AppendToBuffer(entity, element);
        }
    }

    /// <summary>Managed (class) components, as Unity's extension methods offer them.</summary>
    public static class EntityCommandBufferManagedComponentExtensions
    {
        public static void AddComponent<T>(this EntityCommandBuffer buffer, Entity entity, T value) where T : class => buffer.AddComponentObject(entity, value);
    }
}
