// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>Builds a query's type lists; SystemAPI.QueryBuilder() gives one whose Build() uses the updating system.</summary>
    public struct EntityQueryBuilder
    {
        private QueryDesc desc;

        /// <summary>
        /// The allocator is ignored and the lists are managed, so Dispose below has nothing to
        /// free. Unity's builder holds native memory that Dispose releases.
        /// </summary>
        public EntityQueryBuilder(Allocator allocator)
        {
            desc = new QueryDesc();
        }

        internal QueryDesc Desc => desc ??= new QueryDesc();

        public EntityQueryBuilder WithAll<T1>() { Desc.Add(Desc.All, typeof(T1)); return this; }
        public EntityQueryBuilder WithAll<T1, T2>() { Desc.Add(Desc.All, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithAll<T1, T2, T3>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3)); return this; }
        public EntityQueryBuilder WithAll<T1, T2, T3, T4>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4)); return this; }
        public EntityQueryBuilder WithAll<T1, T2, T3, T4, T5>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5)); return this; }
        public EntityQueryBuilder WithAll<T1, T2, T3, T4, T5, T6>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6)); return this; }
        public EntityQueryBuilder WithAll<T1, T2, T3, T4, T5, T6, T7>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6), typeof(T7)); return this; }
        /// <summary>
        /// The RW variants add to the same list as WithAll, so no read-write access is kept. Unity
        /// records write access for job dependency tracking.
        /// </summary>
        public EntityQueryBuilder WithAllRW<T1>() { Desc.Add(Desc.All, typeof(T1)); return this; }
        public EntityQueryBuilder WithAllRW<T1, T2>() { Desc.Add(Desc.All, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithAny<T1>() { Desc.Add(Desc.Any, typeof(T1)); return this; }
        public EntityQueryBuilder WithAny<T1, T2>() { Desc.Add(Desc.Any, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithNone<T1>() { Desc.Add(Desc.None, typeof(T1)); return this; }
        public EntityQueryBuilder WithNone<T1, T2>() { Desc.Add(Desc.None, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithNone<T1, T2, T3>() { Desc.Add(Desc.None, typeof(T1), typeof(T2), typeof(T3)); return this; }
        public EntityQueryBuilder WithDisabled<T1>() { Desc.Add(Desc.Disabled, typeof(T1)); return this; }
        public EntityQueryBuilder WithDisabled<T1, T2>() { Desc.Add(Desc.Disabled, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithDisabled<T1, T2, T3>() { Desc.Add(Desc.Disabled, typeof(T1), typeof(T2), typeof(T3)); return this; }
        public EntityQueryBuilder WithDisabledRW<T1>() { Desc.Add(Desc.Disabled, typeof(T1)); return this; }
        public EntityQueryBuilder WithDisabledRW<T1, T2>() { Desc.Add(Desc.Disabled, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithPresent<T1>() { Desc.Add(Desc.Present, typeof(T1)); return this; }
        public EntityQueryBuilder WithPresentRW<T1>() { Desc.Add(Desc.Present, typeof(T1)); return this; }
        public EntityQueryBuilder WithPresentRW<T1, T2>() { Desc.Add(Desc.Present, typeof(T1), typeof(T2)); return this; }
        public EntityQueryBuilder WithAbsent<T1>() { Desc.Add(Desc.Absent, typeof(T1)); return this; }

        public EntityQueryBuilder WithOptions(EntityQueryOptions options)
        {
            Desc.Options = options;
            return this;
        }

        public EntityQuery Build(ref SystemState state) => state.GetEntityQuery(Desc);
        public EntityQuery Build(SystemBase system) => system.CheckedStateRef.GetEntityQuery(Desc);
        public EntityQuery Build(EntityManager manager) => new EntityQuery(new QueryData(manager.Store, Desc));
        public EntityQuery Build() => new SystemState(SystemData.Current).GetEntityQuery(Desc);

        public void Dispose() { }
    }
}
