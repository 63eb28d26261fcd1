// Stand-in for Unity.Entities (Unity engine): bakers, which turn authoring components into entity data.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Entities
{
    /// <summary>
    /// Baker calls write straight into the baking world and record no dependencies; BakingContext,
    /// which has no public Unity counterpart, maps each GameObject to its entity through Resolve
    /// and ORs together every usage flag asked for it.
    /// </summary>
    public abstract class IBaker
    {
        internal BakingContext Context;
        internal Component Authoring;

        public Entity GetEntity(TransformUsageFlags flags) => Context.GetEntity(Authoring.gameObject, flags);
        public Entity GetEntity(GameObject gameObject, TransformUsageFlags flags) => gameObject == null ? Entity.Null : Context.GetEntity(gameObject, flags);
        public Entity GetEntity(Component component, TransformUsageFlags flags) => component == null ? Entity.Null : Context.GetEntity(component.gameObject, flags);

        /// <summary>
        /// entityName is ignored, so the extra entity gets no name.
        /// </summary>
        public Entity CreateAdditionalEntity(TransformUsageFlags flags, bool bakingOnlyEntity = false, string entityName = "") =>
            Context.CreateAdditionalEntity(Authoring.gameObject, flags, bakingOnlyEntity);

        private EntityManager Manager => Context.World.EntityManager;

        public void AddComponent<T>(Entity entity) where T : struct => Manager.AddComponent<T>(entity);
        public void AddComponent(Entity entity, ComponentType type) => Manager.AddComponent(entity, type);
        public void AddComponent(Entity entity, ComponentTypeSet types) => Manager.AddComponent(entity, types);
        public void AddComponent<T>(Entity entity, in T value) where T : struct, IComponentData => Manager.AddComponentData(entity, value);
        public void AddComponentObject(Entity entity, object value) => Manager.AddComponentObject(entity, value);
        public void SetComponent<T>(Entity entity, in T value) where T : struct, IComponentData => Manager.SetComponentData(entity, value);
        public void SetComponentEnabled<T>(Entity entity, bool enabled) => Manager.SetComponentEnabled<T>(entity, enabled);
        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct, IBufferElementData => Manager.AddBuffer<T>(entity);
        public void AppendToBuffer<T>(Entity entity, T element) where T : struct, IBufferElementData => Manager.GetBuffer<T>(entity).Add(element);
        public void AddSharedComponent<T>(Entity entity, T value) where T : struct, ISharedComponentData => Manager.AddSharedComponent(entity, value);

        /// <summary>The blob now belongs to the baked world, which keeps it alive.</summary>
        public void AddBlobAsset<T>(ref BlobAssetReference<T> blob, out Hash128 hash) where T : struct
        {
            // Only the blob's GetHashCode fills x and nothing is registered, unlike Unity, whose
            // hash is derived from the blob's content.
            hash = new Hash128 { x = (uint)blob.GetHashCode() };
        }

        /// <summary>Re-baking on change is an editor matter; nothing to track here.</summary>
        public void DependsOn<T>(T dependency) where T : UnityEngine.Object { }

        /// <summary>
        /// Reads the authoring GameObject's component without recording a dependency, unlike
        /// Unity's baker.
        /// </summary>
        public T GetComponent<T>() => Authoring.GetComponent<T>();
        public T GetComponent<T>(Component component) => component.GetComponent<T>();
        public T[] GetComponents<T>() => Authoring.GetComponents<T>();

        internal abstract Type AuthoringType { get; }
        internal abstract void BakeInternal(Component authoring);
    }

    public abstract class Baker<TAuthoring> : IBaker where TAuthoring : Component
    {
        public abstract void Bake(TAuthoring authoring);

        internal override Type AuthoringType => typeof(TAuthoring);
        internal override void BakeInternal(Component authoring) => Bake((TAuthoring)authoring);
    }

    /// <summary>The state of one baking pass: the baking world and the entity of each GameObject.</summary>
    internal sealed class BakingContext
    {
        public World World;
        public readonly Dictionary<GameObject, Entity> Primary = new Dictionary<GameObject, Entity>();
        public readonly Dictionary<GameObject, TransformUsageFlags> Usage = new Dictionary<GameObject, TransformUsageFlags>();
        public readonly List<Entity> BakingOnly = new List<Entity>();
        public readonly List<(Entity entity, GameObject owner, TransformUsageFlags flags)> Additional = new List<(Entity, GameObject, TransformUsageFlags)>();
        public Func<GameObject, Entity> Resolve;

        public Entity GetEntity(GameObject gameObject, TransformUsageFlags flags)
        {
            var entity = Resolve(gameObject);
            Usage[gameObject] = (Usage.TryGetValue(gameObject, out var usage) ? usage : TransformUsageFlags.None) | flags;
            return entity;
        }

        public Entity CreateAdditionalEntity(GameObject owner, TransformUsageFlags flags, bool bakingOnly)
        {
            var entity = World.EntityManager.CreateEntity();
            if (bakingOnly) BakingOnly.Add(entity);
            Additional.Add((entity, owner, flags));
            return entity;
        }
    }
}
