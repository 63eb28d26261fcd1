// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    [Flags]
    public enum EntityQueryOptions
    {
        Default = 0,
        IncludePrefab = 1,
        IncludeDisabledEntities = 2,
        FilterWriteGroup = 4,
        IgnoreComponentEnabledState = 8,
        IncludeSystems = 16,
    }

    /// <summary>A query's type lists, as a system asks for one.</summary>
    public class EntityQueryDesc
    {
        public ComponentType[] All;
        public ComponentType[] Any;
        public ComponentType[] None;
        public EntityQueryOptions Options;
    }

    /// <summary>What a query asks for: the type lists and options of a builder.</summary>
    internal sealed class QueryDesc
    {
        public readonly List<int> All = new List<int>();
        public readonly List<int> Any = new List<int>();
        public readonly List<int> None = new List<int>();
        public readonly List<int> Disabled = new List<int>();
        public readonly List<int> Present = new List<int>();
        public readonly List<int> Absent = new List<int>();
        public readonly List<int> EnabledRefs = new List<int>();
        public readonly List<int> Changed = new List<int>();
        public EntityQueryOptions Options;

        public QueryDesc Add(List<int> list, params Type[] types)
        {
            foreach (var type in types) list.Add(TypeManager.GetTypeIndex(type));
            return this;
        }

        public string Key => string.Join("|", new[] { All, Any, None, Disabled, Present, Absent, EnabledRefs, Changed }.Select(l => string.Join(",", l.OrderBy(t => t)))) + "|" + (int)Options;

        /// <summary>
        /// An enabled-ref element asks for its component enabled, unless the query also names it
        /// as present, disabled, any or none.
        /// </summary>
        public QueryDesc Resolve()
        {
            foreach (var type in EnabledRefs)
            {
                if (!All.Contains(type) && !Present.Contains(type) && !Disabled.Contains(type) && !Any.Contains(type) && !None.Contains(type))
                {
                    All.Add(type);
                }
            }

            EnabledRefs.Clear();
            return this;
        }
    }

    internal sealed class QueryData
    {
        public readonly EntityStore Store;
        public readonly QueryDesc Desc;
        public readonly List<(int type, object value)> SharedFilters = new List<(int, object)>();

        /// <summary>The system whose query this is; its last update is what a change filter compares with.</summary>
        public SystemData Owner;

        public QueryData(EntityStore store, QueryDesc desc)
        {
            Store = store;
            Desc = desc.Resolve();
        }

        private bool Named(int type) => Desc.All.Contains(type) || Desc.Any.Contains(type) || Desc.Present.Contains(type) || Desc.Disabled.Contains(type);

        private bool IgnoreEnabled => (Desc.Options & EntityQueryOptions.IgnoreComponentEnabledState) != 0;

        private readonly Dictionary<Archetype, bool> matchedArchetypes = new Dictionary<Archetype, bool>();

        public bool Matches(Archetype archetype)
        {
            if (!matchedArchetypes.TryGetValue(archetype, out var matches))
            {
                matches = MatchesTypes(archetype);
                matchedArchetypes[archetype] = matches;
            }

            return matches;
        }

        private bool MatchesTypes(Archetype archetype)
        {
            var options = Desc.Options;
            if (archetype.IsSystem && (options & EntityQueryOptions.IncludeSystems) == 0 && !Named(TypeManager.Index<SystemInstance>())) return false;
            if (archetype.IsPrefab && (options & EntityQueryOptions.IncludePrefab) == 0 && !Named(TypeManager.Index<Prefab>())) return false;
            if (archetype.IsDisabled && (options & EntityQueryOptions.IncludeDisabledEntities) == 0 && !Named(TypeManager.Index<Disabled>())) return false;
            if (!Desc.All.All(archetype.Has) || !Desc.Present.All(archetype.Has) || !Desc.Disabled.All(archetype.Has)) return false;
            if (Desc.Absent.Any(archetype.Has)) return false;
            if (Desc.Any.Count > 0 && !Desc.Any.Any(archetype.Has)) return false;

            foreach (var type in Desc.None)
            {
                if (archetype.Has(type) && (IgnoreEnabled || !TypeManager.GetInfo(type).Enableable)) return false;
            }

            return true;
        }

        public bool Matches(Chunk chunk, bool useFilter)
        {
            if (!Matches(chunk.Archetype)) return false;
            if (!useFilter) return true;

            foreach (var (type, value) in SharedFilters)
            {
                if (!Equals(Store.GetSharedOf(chunk, type), value)) return false;
            }

            // A chunk passes a change filter when any filtered component was written since the system last ran.
            return Desc.Changed.Count == 0 || Owner == null || Desc.Changed.Any(t => chunk.Column(t)?.ChangeVersion > Owner.LastSystemVersion);
        }

        /// <summary>Whether the entity in this slot passes the enabled-bit rules of the query.</summary>
        public bool Matches(Chunk chunk, int slot)
        {
            if (IgnoreEnabled) return true;

            foreach (var type in Desc.All)
            {
                var column = chunk.Column(type);
                if (column?.Enabled != null && !column.Enabled[slot]) return false;
            }

            foreach (var type in Desc.Disabled)
            {
                var column = chunk.Column(type);
                if (column?.Enabled == null || column.Enabled[slot]) return false;
            }

            foreach (var type in Desc.None)
            {
                var column = chunk.Column(type);
                if (column?.Enabled != null && column.Enabled[slot]) return false;
            }

            if (Desc.Any.Count > 0)
            {
                bool any = false;
                foreach (var type in Desc.Any)
                {
                    var column = chunk.Column(type);
                    if (chunk.Archetype.Has(type) && (column?.Enabled == null || column.Enabled[slot])) any = true;
                }

                if (!any) return false;
            }

            return true;
        }

        public List<Chunk> Chunks(bool useFilter = true)
        {
            var chunks = new List<Chunk>();
            foreach (var archetype in Store.Archetypes)
            {
                if (!Matches(archetype)) continue;

                foreach (var chunk in archetype.Chunks)
                {
                    if (Matches(chunk, useFilter)) chunks.Add(chunk);
                }
            }

            return chunks;
        }

        /// <summary>Whether any entity matches, found without listing them.</summary>
        public bool Any(bool useFilter)
        {
            foreach (var archetype in Store.Archetypes)
            {
                if (!Matches(archetype)) continue;

                foreach (var chunk in archetype.Chunks)
                {
                    if (!Matches(chunk, useFilter)) continue;

                    for (int i = 0; i < chunk.Count; i++)
                    {
                        if (Matches(chunk, i)) return true;
                    }
                }
            }

            return false;
        }

        public List<Entity> Entities(bool useFilter = true)
        {
            var list = new List<Entity>();
            foreach (var chunk in Chunks(useFilter))
            {
                for (int i = 0; i < chunk.Count; i++)
                {
                    if (Matches(chunk, i)) list.Add(chunk.Entities[i]);
                }
            }

            return list;
        }
    }

    public struct EntityQuery : IDisposable
    {
        internal QueryData Data;

        internal EntityQuery(QueryData data)
        {
            Data = data;
        }

        public bool IsEmpty => !Data.Any(true);
        public bool IsEmptyIgnoreFilter => !Data.Any(false);

        public int CalculateEntityCount() => Data.Entities().Count;

        public NativeArray<Entity> ToEntityArray(Allocator allocator) => ToNative(Data.Entities(), allocator);

        /// <summary>
        /// Runs at once on the calling thread. The dependency is ignored, the returned handle is
        /// default and the list comes back already filled. Unity schedules a job that fills it
        /// later.
        /// </summary>
        public NativeList<Entity> ToEntityListAsync(Allocator allocator, JobHandle dependency, out JobHandle handle)
        {
            handle = default;
            var list = new NativeList<Entity>(0, allocator);
            foreach (var entity in Data.Entities()) list.Add(entity);
            return list;
        }

        public NativeArray<T> ToComponentDataArray<T>(Allocator allocator) where T : struct, IComponentData =>
            ToNative(Data.Entities().Select(new EntityManager(Data.Store).GetComponentData<T>).ToList(), allocator);

        private static NativeArray<T> ToNative<T>(List<T> items, Allocator allocator) where T : struct
        {
            var array = items.ToArray();
            return new NativeArray<T>(array, 0, array.Length, allocator);
        }

        private Entity Single()
        {
            var entities = Data.Entities();
            if (entities.Count != 1)
            {
                throw new InvalidOperationException($"GetSingleton() requires exactly one entity that matches this query, but there are {entities.Count}.");
            }

            return entities[0];
        }

        public bool HasSingleton<T>() => CalculateEntityCount() == 1;
        public Entity GetSingletonEntity() => Single();
        public T GetSingleton<T>() where T : struct, IComponentData => new EntityManager(Data.Store).GetComponentData<T>(Single());
        public RefRW<T> GetSingletonRW<T>() where T : struct, IComponentData => new EntityManager(Data.Store).GetComponentDataRW<T>(Single());
        public void SetSingleton<T>(T value) where T : struct, IComponentData => new EntityManager(Data.Store).SetComponentData(Single(), value);
        public DynamicBuffer<T> GetSingletonBuffer<T>(bool isReadOnly = false) where T : struct, IBufferElementData => new EntityManager(Data.Store).GetBuffer<T>(Single(), isReadOnly);

        public bool TryGetSingleton<T>(out T value) where T : struct, IComponentData
        {
            var entities = Data.Entities();
            value = entities.Count == 1 ? new EntityManager(Data.Store).GetComponentData<T>(entities[0]) : default;
            return entities.Count == 1;
        }

        public void SetSharedComponentFilter<T>(T value) where T : struct, ISharedComponentData
        {
            Data.SharedFilters.Clear();
            Data.SharedFilters.Add((TypeManager.Index<T>(), value));
        }

        /// <summary>
        /// Clears only the shared-component filters; any change filter in the query description
        /// stays. Unity's ResetFilter removes both kinds.
        /// </summary>
        public void ResetFilter() => Data.SharedFilters.Clear();

        /// <summary>The Transforms the query's entities hold as components, in query order.</summary>
        public UnityEngine.Jobs.TransformAccessArray GetTransformAccessArray()
        {
            var manager = new EntityManager(Data.Store);
            return new UnityEngine.Jobs.TransformAccessArray(Data.Entities().Select(manager.GetComponentObject<UnityEngine.Transform>).ToArray());
        }

        /// <summary>
        /// Does nothing here, unlike Unity, where Dispose releases the query.
        /// </summary>
        public void Dispose() { }
    }
}
