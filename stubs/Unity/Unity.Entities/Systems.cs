// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Collections;
using Unity.Jobs;

namespace Unity.Entities
{
    public struct SystemHandle : IEquatable<SystemHandle>
    {
        internal Entity m_Entity;
        internal SystemData Data;

        public static SystemHandle Null => default;

        public bool Equals(SystemHandle other) => Data == other.Data;
        public override bool Equals(object obj) => obj is SystemHandle h && Equals(h);
        public override int GetHashCode() => m_Entity.GetHashCode();
        public static bool operator ==(SystemHandle a, SystemHandle b) => a.Equals(b);
        public static bool operator !=(SystemHandle a, SystemHandle b) => !a.Equals(b);
    }

    public interface ISystem
    {
        void OnCreate(ref SystemState state) { }
        void OnUpdate(ref SystemState state) { }
        void OnDestroy(ref SystemState state) { }
    }

    public interface ISystemStartStop
    {
        void OnStartRunning(ref SystemState state);
        void OnStopRunning(ref SystemState state);
    }

    /// <summary>The state the world keeps for one system, managed or unmanaged.</summary>
    internal sealed class SystemData
    {
        [ThreadStatic] internal static SystemData Current;

        public World World;
        public Type Type;
        public SystemHandle Handle;
        public object Instance;
        public bool Enabled = true;
        public bool Running;
        public bool RequireMatching;
        public bool Updating;
        public JobHandle Dependency;
        public uint LastSystemVersion;
        public readonly List<EntityQuery> Queries = new List<EntityQuery>();
        public readonly List<EntityQuery> Required = new List<EntityQuery>();

        /// <summary>Ends the update of a system that would not have updated (SystemAPI's singletons).</summary>
        internal sealed class NoMatchingQueries : Exception
        {
        }

        internal bool ShouldRun()
        {
            if (Required.Count > 0) return Required.All(q => !q.IsEmptyIgnoreFilter);
            // Queries a system builds while updating are known only after its first update.
            if (RequireMatching) return Queries.Count == 0 || Queries.Any(q => !q.IsEmptyIgnoreFilter);
            return true;
        }

        internal EntityQuery GetQuery(QueryDesc desc)
        {
            desc.Resolve();
            foreach (var query in Queries)
            {
                if (query.Data.Desc.Key == desc.Key) return query;
            }

            var created = new EntityQuery(new QueryData(World.EntityManager.Store, desc) { Owner = this });
            Queries.Add(created);
            return created;
        }

        internal void Run(Action<SystemData> action)
        {
            var previous = Current;
            Current = this;
            try
            {
                action(this);
            }
            finally
            {
                Current = previous;
            }
        }

        internal void Update()
        {
            bool run = Enabled && ShouldRun();

            if (!run)
            {
                if (Running)
                {
                    Running = false;
                    Run(s => s.StopRunning());
                }

                return;
            }

            var store = World.EntityManager.Store;
            store.GlobalSystemVersion++;

            Run(s =>
            {
                if (!s.Running)
                {
                    s.Running = true;
                    s.StartRunning();
                }

                var state = new SystemState(s);
                s.Updating = true;
                try
                {
                    if (s.Instance is ComponentSystemBase managed)
                    {
                        managed.Update();
                    }
                    else
                    {
                        ((ISystem)s.Instance).OnUpdate(ref state);
                    }
                }
                catch (NoMatchingQueries)
                {
                }
                finally
                {
                    s.Updating = false;
                }
            });

            // A change filter passes a chunk written after this update, by other systems or from outside any system.
            LastSystemVersion = store.GlobalSystemVersion++;
        }

        private void StartRunning()
        {
            var state = new SystemState(this);
            if (Instance is ComponentSystemBase managed) managed.OnStartRunning();
            else if (Instance is ISystemStartStop startStop) startStop.OnStartRunning(ref state);
        }

        private void StopRunning()
        {
            var state = new SystemState(this);
            if (Instance is ComponentSystemBase managed) managed.OnStopRunning();
            else if (Instance is ISystemStartStop startStop) startStop.OnStopRunning(ref state);
        }
    }

    public struct SystemState
    {
        internal readonly SystemData Data;

        internal SystemState(SystemData data)
        {
            Data = data;
        }

        public JobHandle Dependency
        {
            get => Data.Dependency;
            set => Data.Dependency = value;
        }

        public bool Enabled
        {
            get => Data.Enabled;
            set => Data.Enabled = value;
        }

        public EntityManager EntityManager => Data.World.EntityManager;
        public World World => Data.World;
        public WorldUnmanaged WorldUnmanaged => Data.World.Unmanaged;
        public SystemHandle SystemHandle => Data.Handle;
        /// <summary>
        /// This stub gives Allocator.Temp, while Unity gives the world's update allocator, whose
        /// memory outlives the current frame.
        /// </summary>
        public Allocator WorldUpdateAllocator => Allocator.Temp;

        public void RequireForUpdate<T>()
        {
            var desc = new QueryDesc { Options = EntityQueryOptions.IncludeSystems };
            RequireForUpdate(Data.GetQuery(desc.Add(desc.All, typeof(T))));
        }

        public void RequireForUpdate(EntityQuery query) => Data.Required.Add(query);

        public EntityQuery GetEntityQuery(params ComponentType[] types)
        {
            var desc = new QueryDesc();
            // Only Exclude changes where a type goes; read-only and read-write types both join the
            // required set, and their access mode is not recorded as it is in Unity.
            foreach (var type in types)
            {
                (type.AccessModeType == ComponentType.AccessMode.Exclude ? desc.None : desc.All).Add(type.TypeIndex);
            }

            return Data.GetQuery(desc);
        }

        public EntityQuery GetEntityQuery(in EntityQueryBuilder builder) => Data.GetQuery(builder.Desc);

        internal EntityQuery GetEntityQuery(QueryDesc desc) => Data.GetQuery(desc);

        /// <summary>
        /// isReadOnly is ignored here, while in Unity a read-only lookup is marked so that writes
        /// through it are reported by the safety checks.
        /// </summary>
        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : struct => new ComponentLookup<T>(EntityManager.Store);
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct, IBufferElementData => new BufferLookup<T>(EntityManager.Store);
        public ComponentTypeHandle<T> GetComponentTypeHandle<T>(bool isReadOnly = false) => new ComponentTypeHandle<T>(isReadOnly);
        public BufferTypeHandle<T> GetBufferTypeHandle<T>(bool isReadOnly = false) where T : struct, IBufferElementData => new BufferTypeHandle<T>(isReadOnly);
        public EntityTypeHandle GetEntityTypeHandle() => default;
    }
}
