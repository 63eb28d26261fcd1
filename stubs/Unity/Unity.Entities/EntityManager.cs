// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;

namespace Unity.Entities
{
    public struct EntityArchetype
    {
        internal Archetype Archetype;

        public NativeArray<ComponentType> GetComponentTypes(Allocator allocator = Allocator.Temp) =>
            new NativeArray<ComponentType>(Archetype.Types.Select(type => new ComponentType { TypeIndex = type }).ToArray(), allocator);
    }

    public struct EntityManager
    {
        internal readonly EntityStore Store;

        internal EntityManager(EntityStore store)
        {
            Store = store;
        }

        public World World => Store.World;

        internal static int[] Indices(IEnumerable<ComponentType> types) => types.Select(t => t.TypeIndex).ToArray();

        public EntityArchetype CreateArchetype(params ComponentType[] types) => new EntityArchetype { Archetype = Store.GetArchetype(Indices(types)) };
        public EntityArchetype CreateArchetype(NativeArray<ComponentType> types) => CreateArchetype(types.ToArray());

        public Entity CreateEntity(params ComponentType[] types) => Store.Create(Store.GetArchetype(Indices(types)));

        public Entity CreateEntity(EntityArchetype archetype) => Store.Create(archetype.Archetype);

        public Entity CreateSingleton<T>(T value) where T : struct, IComponentData
        {
            var entity = CreateEntity(ComponentType.ReadWrite<T>());
            SetComponentData(entity, value);
            return entity;
        }

        public Entity Instantiate(Entity source) => Store.Instantiate(source);

        public void DestroyEntity(Entity entity) => Store.Destroy(entity);

        public void DestroyEntity(EntityQuery query)
        {
            foreach (var entity in query.Data.Entities()) Store.Destroy(entity);
        }

        public void DestroyEntity(NativeArray<Entity> entities)
        {
            foreach (var entity in entities) Store.Destroy(entity);
        }

        public bool Exists(Entity entity) => Store.Exists(entity);

        public bool HasComponent<T>(Entity entity) => Store.Has(entity, TypeManager.Index<T>());
        public bool HasComponent(Entity entity, ComponentType type) => Store.Has(entity, type.TypeIndex);
        public bool HasComponent<T>(SystemHandle system) => system.m_Entity != Entity.Null && HasComponent<T>(system.m_Entity);
        public bool HasBuffer<T>(Entity entity) where T : struct, IBufferElementData => HasComponent<T>(entity);

        public bool AddComponent<T>(Entity entity) => AddComponent(entity, ComponentType.ReadWrite<T>());

        public bool AddComponent(Entity entity, ComponentType type)
        {
            bool had = HasComponent(entity, type);
            Store.AddTypes(entity, new[] { type.TypeIndex });
            return !had;
        }

        public void AddComponent(Entity entity, ComponentTypeSet types) => Store.AddTypes(entity, Indices(types.Types));

        public void AddComponent<T>(EntityQuery query)
        {
            foreach (var entity in query.Data.Entities()) AddComponent<T>(entity);
        }

        public bool AddComponentData<T>(Entity entity, T value) where T : struct, IComponentData
        {
            bool added = AddComponent<T>(entity);
            SetComponentData(entity, value);
            return added;
        }

        public bool AddComponentData<T>(SystemHandle system, T value) where T : struct, IComponentData => AddComponentData(system.m_Entity, value);

        /// <summary>Adds any object, a managed component or an engine object, as a component of its own type.</summary>
        public void AddComponentObject(Entity entity, object value)
        {
            int type = TypeManager.GetTypeIndex(value.GetType());
            Store.AddTypes(entity, new[] { type });
            Store.GetColumnSlot(entity, type, out var slot).Set(slot, value);
        }

        public T GetComponentObject<T>(Entity entity)
        {
            var column = Store.GetColumnSlot(entity, TypeManager.Index<T>(), out var slot);
            return (T)column.Get(slot);
        }

        public bool RemoveComponent<T>(Entity entity) => RemoveComponent(entity, ComponentType.ReadWrite<T>());

        public bool RemoveComponent(Entity entity, ComponentType type)
        {
            if (!Exists(entity) || !HasComponent(entity, type)) return false;
            Store.RemoveTypes(entity, new[] { type.TypeIndex });
            return true;
        }

        public void RemoveComponent(Entity entity, ComponentTypeSet types) => Store.RemoveTypes(entity, Indices(types.Types));

        public void RemoveComponent<T>(EntityQuery query)
        {
            foreach (var entity in query.Data.Entities()) RemoveComponent<T>(entity);
        }

        internal ComponentColumn<T> Column<T>(Entity entity, out int slot) => (ComponentColumn<T>)Store.GetColumnSlot(entity, TypeManager.Index<T>(), out slot);

        public T GetComponentData<T>(Entity entity) where T : struct, IComponentData => Column<T>(entity, out var slot).Data[slot];

        public void SetComponentData<T>(Entity entity, T value) where T : struct, IComponentData => Written(Column<T>(entity, out var slot)).Data[slot] = value;

        public RefRW<T> GetComponentDataRW<T>(Entity entity) where T : struct, IComponentData => new RefRW<T>(Written(Column<T>(entity, out var slot)).Data, slot);

        private TColumn Written<TColumn>(TColumn column) where TColumn : Column
        {
            Store.Changed(column);
            return column;
        }
        public RefRW<T> GetComponentDataRW<T>(SystemHandle system) where T : struct, IComponentData => GetComponentDataRW<T>(system.m_Entity);
        public T GetComponentData<T>(SystemHandle system) where T : struct, IComponentData => GetComponentData<T>(system.m_Entity);

        public bool IsComponentEnabled<T>(Entity entity) => IsComponentEnabled(entity, ComponentType.ReadWrite<T>());

        public bool IsComponentEnabled(Entity entity, ComponentType type)
        {
            var column = Store.GetColumnSlot(entity, type.TypeIndex, out var slot);
            return column.Enabled == null || column.Enabled[slot];
        }

        public void SetComponentEnabled<T>(Entity entity, bool value) => SetComponentEnabled(entity, ComponentType.ReadWrite<T>(), value);

        public void SetComponentEnabled(Entity entity, ComponentType type, bool value)
        {
            var column = Store.GetColumnSlot(entity, type.TypeIndex, out var slot);
            if (column.Enabled == null)
            {
                throw new ArgumentException($"{type} is not an enableable component.");
            }

            Store.Changed(column);
            column.Enabled[slot] = value;
        }

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData
        {
            Store.AddTypes(entity, new[] { TypeManager.Index<T>() });
            var buffer = GetBuffer<T>(entity);
            buffer.Clear();
            return buffer;
        }

        /// <summary>
        /// isReadOnly is ignored, and this stub never bumps the column's change version. Unity
        /// marks a buffer fetched as writable as changed.
        /// </summary>
        public DynamicBuffer<T> GetBuffer<T>(Entity entity, bool isReadOnly = false) where T : struct, IBufferElementData
        {
            var column = (BufferColumn<T>)Store.GetColumnSlot(entity, TypeManager.Index<T>(), out var slot);
            return new DynamicBuffer<T>(column.Data[slot]);
        }

        public void AddSharedComponent<T>(Entity entity, T value) where T : struct, ISharedComponentData => Store.SetShared(entity, TypeManager.Index<T>(), value);
        public void SetSharedComponent<T>(Entity entity, T value) where T : struct, ISharedComponentData => Store.SetShared(entity, TypeManager.Index<T>(), value);
        public T GetSharedComponent<T>(Entity entity) where T : struct, ISharedComponentData => (T)Store.GetShared(entity, TypeManager.Index<T>());

        public EntityQuery CreateEntityQuery(params ComponentType[] types)
        {
            var desc = new QueryDesc();
            foreach (var type in types)
            {
                (type.AccessModeType == ComponentType.AccessMode.Exclude ? desc.None : desc.All).Add(type.TypeIndex);
            }

            return new EntityQuery(new QueryData(Store, desc));
        }

        public EntityQuery CreateEntityQuery(in EntityQueryBuilder builder) => new EntityQuery(new QueryData(Store, builder.Desc));

        /// <summary>
        /// Does nothing here, since this stub runs no jobs. Unity completes every job tracked by
        /// the entity manager.
        /// </summary>
        public void CompleteAllTrackedJobs() { }
    }

    /// <summary>Managed (class) components, as Unity's extension methods offer them.</summary>
    public static class EntityManagerManagedComponentExtensions
    {
        public static T GetComponentData<T>(this EntityManager manager, Entity entity) where T : class, IComponentData => manager.GetComponentObject<T>(entity);

        public static void SetComponentData<T>(this EntityManager manager, Entity entity, T value) where T : class, IComponentData => manager.AddComponentObject(entity, value);

        public static void AddComponentData<T>(this EntityManager manager, Entity entity, T value) where T : class, IComponentData => manager.AddComponentObject(entity, value);
    }
}
