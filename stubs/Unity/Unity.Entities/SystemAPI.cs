// Stand-in for Unity.Entities (Unity engine): SystemAPI at run time, against the system that is updating.
using Unity.Core;

namespace Unity.Entities
{
    public static partial class SystemAPI
    {
        private static SystemState State => new SystemState(SystemData.Current ?? throw new System.InvalidOperationException("SystemAPI is only available while a system is created or updated."));

        private static EntityQuery SingletonQuery<T>()
        {
            var desc = new QueryDesc { Options = EntityQueryOptions.IncludeSystems };
            return State.GetEntityQuery(desc.Add(desc.All, typeof(T)));
        }

        public static ref readonly TimeData Time => ref SystemData.Current.World.Time;

        public static EntityQueryBuilder QueryBuilder() => new EntityQueryBuilder(Collections.Allocator.Temp);

        /// <summary>
        /// Unity's generated code gives a system its queries before its first update, so a system
        /// that requires matching queries does not update while all of them are empty. Here they
        /// are known only as the update runs: one that finds its singleton missing with all its
        /// queries empty ends that update.
        /// </summary>
        private static EntityQuery RequiredSingletonQuery<T>()
        {
            var query = SingletonQuery<T>();
            var system = SystemData.Current;
            if (system.Updating && system.RequireMatching && system.Queries.TrueForAll(q => q.IsEmptyIgnoreFilter)) throw new SystemData.NoMatchingQueries();
            return query;
        }

        public static T GetSingleton<T>() where T : struct, IComponentData => RequiredSingletonQuery<T>().GetSingleton<T>();
        public static RefRW<T> GetSingletonRW<T>() where T : struct, IComponentData => RequiredSingletonQuery<T>().GetSingletonRW<T>();
        public static Entity GetSingletonEntity<T>() => RequiredSingletonQuery<T>().GetSingletonEntity();
        public static bool HasSingleton<T>() => SingletonQuery<T>().CalculateEntityCount() == 1;
        public static bool TryGetSingleton<T>(out T value) where T : struct, IComponentData => SingletonQuery<T>().TryGetSingleton(out value);
        public static void SetSingleton<T>(T value) where T : struct, IComponentData => SingletonQuery<T>().SetSingleton(value);
        public static DynamicBuffer<T> GetSingletonBuffer<T>(bool isReadOnly = false) where T : struct, IBufferElementData => SingletonQuery<T>().GetSingletonBuffer<T>(isReadOnly);

        public static ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : struct => State.GetComponentLookup<T>(isReadOnly);
        public static BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct, IBufferElementData => State.GetBufferLookup<T>(isReadOnly);
        public static ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) => State.GetComponentTypeHandle<T>(isReadOnly);
        public static BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : struct, IBufferElementData => State.GetBufferTypeHandle<T>(isReadOnly);
        public static EntityTypeHandle GetEntityTypeHandle() => default;

        public static T GetComponent<T>(Entity entity) where T : struct, IComponentData => State.EntityManager.GetComponentData<T>(entity);
        public static DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct, IBufferElementData => State.EntityManager.GetBuffer<T>(entity);

        public static class ManagedAPI
        {
            /// <summary>An engine object held as a component, as a query element.</summary>
            public readonly struct UnityEngineComponent<T> : IQueryTypeParameter where T : class
            {
                internal UnityEngineComponent(T value)
                {
                    Value = value;
                }

                public T Value { get; }
            }
        }
    }
}
