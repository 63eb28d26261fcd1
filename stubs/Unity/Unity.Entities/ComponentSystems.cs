// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Core;
using Unity.Jobs;

namespace Unity.Entities
{
    public abstract class ComponentSystemBase
    {
        internal SystemData m_State;

        public World World => m_State.World;
        public WorldUnmanaged WorldUnmanaged => m_State.World.Unmanaged;
        public EntityManager EntityManager => m_State.World.EntityManager;
        public SystemHandle SystemHandle => m_State.Handle;
        public ref readonly TimeData Time => ref m_State.World.Time;
        public ref SystemState CheckedStateRef => ref stateRef[0];

        private SystemState[] stateRef;

        public bool Enabled
        {
            get => m_State.Enabled;
            set => m_State.Enabled = value;
        }

        internal void Attach(SystemData data)
        {
            m_State = data;
            stateRef = new[] { new SystemState(data) };
        }

        protected virtual void OnCreate() { }
        protected virtual void OnDestroy() { }
        protected internal virtual void OnStartRunning() { }
        protected internal virtual void OnStopRunning() { }
        internal abstract void Update();

        internal void CreateInternal() => OnCreate();
        internal void DestroyInternal() => OnDestroy();

        public void RequireForUpdate<T>() => CheckedStateRef.RequireForUpdate<T>();
        public void RequireForUpdate(EntityQuery query) => CheckedStateRef.RequireForUpdate(query);
        protected internal EntityQuery GetEntityQuery(params ComponentType[] types) => CheckedStateRef.GetEntityQuery(types);
        protected internal EntityQuery GetEntityQuery(in EntityQueryBuilder builder) => CheckedStateRef.GetEntityQuery(builder);

        protected internal EntityQuery GetEntityQuery(EntityQueryDesc desc)
        {
            var query = new QueryDesc { Options = desc.Options };
            foreach (var type in desc.All ?? new ComponentType[0]) query.All.Add(type.TypeIndex);
            foreach (var type in desc.Any ?? new ComponentType[0]) query.Any.Add(type.TypeIndex);
            foreach (var type in desc.None ?? new ComponentType[0]) query.None.Add(type.TypeIndex);
            return CheckedStateRef.GetEntityQuery(query);
        }
    }

    public abstract class SystemBase : ComponentSystemBase
    {
        protected JobHandle Dependency
        {
            get => m_State.Dependency;
            set => m_State.Dependency = value;
        }

        protected abstract void OnUpdate();

        internal override void Update() => OnUpdate();

        protected ForEachLambdaJobDescription Entities => new ForEachLambdaJobDescription(this);

        public ComponentLookup<T> GetComponentLookup<T>(bool isReadOnly = false) where T : struct => CheckedStateRef.GetComponentLookup<T>(isReadOnly);
        public BufferLookup<T> GetBufferLookup<T>(bool isReadOnly = false) where T : struct, IBufferElementData => CheckedStateRef.GetBufferLookup<T>(isReadOnly);
    }

    public abstract class ComponentSystemGroup : SystemBase
    {
        private readonly List<SystemHandle> systems = new List<SystemHandle>();
        private bool sorted;

        /// <summary>Steps the group at a rate of its own, as the fixed-step group does; null runs it once a frame.</summary>
        public IRateManager RateManager { get; set; }

        public IReadOnlyList<SystemHandle> Systems
        {
            get
            {
                SortSystems();
                return systems;
            }
        }

        public void AddSystemToUpdateList(SystemHandle system)
        {
            if (!systems.Contains(system))
            {
                systems.Add(system);
                sorted = false;
            }
        }

        public void AddSystemToUpdateList(ComponentSystemBase system) => AddSystemToUpdateList(system.SystemHandle);

        public void RemoveSystemFromUpdateList(SystemHandle system) => systems.Remove(system);

        /// <summary>OrderFirst systems first and OrderLast ones last; UpdateBefore/UpdateAfter order the rest of each band, by type name otherwise.</summary>
        public void SortSystems()
        {
            if (sorted) return;
            sorted = true;

            var ordered = new List<SystemHandle>();
            foreach (var band in systems.GroupBy(Band).OrderBy(g => g.Key))
            {
                ordered.AddRange(SystemSorter.Sort(band.OrderBy(h => h.Data.Type.FullName, StringComparer.Ordinal).ToList()));
            }

            systems.Clear();
            systems.AddRange(ordered);
        }

        private static int Band(SystemHandle handle)
        {
            var attribute = handle.Data.Type.GetCustomAttribute<UpdateInGroupAttribute>();
            return attribute == null ? 1 : attribute.OrderFirst ? 0 : attribute.OrderLast ? 2 : 1;
        }

        protected override void OnUpdate()
        {
            if (RateManager == null)
            {
                UpdateAllSystems();
                return;
            }

            while (RateManager.ShouldGroupUpdate(this))
            {
                UpdateAllSystems();
            }
        }

        private void UpdateAllSystems()
        {
            SortSystems();
            foreach (var system in systems.ToArray())
            {
                if (system.Data.World.IsCreated) system.Data.Update();
            }
        }
    }

    public interface IRateManager
    {
        bool ShouldGroupUpdate(ComponentSystemGroup group);
        float Timestep { get; set; }
    }

    internal static class SystemSorter
    {
        /// <summary>Orders the systems of one band so that UpdateBefore/UpdateAfter between them hold, keeping the given order otherwise.</summary>
        public static List<SystemHandle> Sort(List<SystemHandle> band)
        {
            var before = band.ToDictionary(h => h, h => new HashSet<SystemHandle>());

            foreach (var handle in band)
            {
                // An UpdateBefore or UpdateAfter naming a system outside this band or group is
                // skipped here without any message. Unity logs a warning for such an ordering
                // attribute.
                foreach (var attribute in handle.Data.Type.GetCustomAttributes<UpdateBeforeAttribute>())
                {
                    foreach (var other in band.Where(o => o.Data.Type == attribute.SystemType)) before[other].Add(handle);
                }

                foreach (var attribute in handle.Data.Type.GetCustomAttributes<UpdateAfterAttribute>())
                {
                    foreach (var other in band.Where(o => o.Data.Type == attribute.SystemType)) before[handle].Add(other);
                }
            }

            var result = new List<SystemHandle>();
            var left = new List<SystemHandle>(band);

            while (left.Count > 0)
            {
                var next = left.FirstOrDefault(h => before[h].All(result.Contains));
                if (next.Data == null)
                {
                    throw new InvalidOperationException("The UpdateBefore/UpdateAfter attributes of " + string.Join(", ", left.Select(h => h.Data.Type.Name)) + " form a cycle.");
                }

                result.Add(next);
                left.Remove(next);
            }

            return result;
        }
    }
}
