// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Unity.Core;

namespace Unity.Entities
{
    public class World : IDisposable
    {
        private static readonly List<World> all = new List<World>();
        private readonly List<SystemData> systems = new List<SystemData>();
        private readonly Stack<TimeData> timeStack = new Stack<TimeData>();
        private TimeData time;

        public World(string name, WorldFlags flags = WorldFlags.Simulation)
        {
            Name = name;
            Flags = flags;
            EntityManager = new EntityManager(new EntityStore(this));
            all.Add(this);
        }

        public static World DefaultGameObjectInjectionWorld { get; set; }
        public static IReadOnlyList<World> All => all;

        public string Name { get; }
        public WorldFlags Flags { get; }
        public bool IsCreated { get; private set; } = true;
        public EntityManager EntityManager { get; }
        public WorldUnmanaged Unmanaged => new WorldUnmanaged(this);
        public ref readonly TimeData Time => ref time;
        public IEnumerable<ComponentSystemBase> Systems => systems.Select(s => s.Instance).OfType<ComponentSystemBase>();

        public void SetTime(TimeData value) => time = value;

        public void PushTime(TimeData value)
        {
            timeStack.Push(time);
            time = value;
        }

        public void PopTime() => time = timeStack.Pop();

        internal SystemData Find(Type type) => systems.FirstOrDefault(s => s.Type == type);

        /// <summary>Creates a system of any kind: its entity, its state, then its OnCreate.</summary>
        internal SystemData CreateSystemData(Type type)
        {
            var data = new SystemData { World = this, Type = type, RequireMatching = type.IsDefined(typeof(RequireMatchingQueriesForUpdateAttribute), true) };
            var entity = EntityManager.CreateEntity(ComponentType.ReadWrite<SystemInstance>());
            data.Handle = new SystemHandle { m_Entity = entity, Data = data };
            EntityManager.SetComponentData(entity, new SystemInstance { Handle = data.Handle });
            data.Instance = Activator.CreateInstance(type, true);
            systems.Add(data);

            data.Run(d =>
            {
                if (d.Instance is ComponentSystemBase managed)
                {
                    managed.Attach(d);
                    managed.CreateInternal();
                }
                else
                {
                    var state = new SystemState(d);
                    ((ISystem)d.Instance).OnCreate(ref state);
                }
            });

            return data;
        }

        public T CreateSystemManaged<T>() where T : ComponentSystemBase => (T)CreateSystemData(typeof(T)).Instance;

        public SystemHandle GetOrCreateSystem<T>() where T : struct, ISystem => (Find(typeof(T)) ?? CreateSystemData(typeof(T))).Handle;
        public SystemHandle GetOrCreateSystem(Type type) => (Find(type) ?? CreateSystemData(type)).Handle;
        public T GetOrCreateSystemManaged<T>() where T : ComponentSystemBase => (T)(Find(typeof(T)) ?? CreateSystemData(typeof(T))).Instance;
        public ComponentSystemBase GetOrCreateSystemManaged(Type type) => (ComponentSystemBase)(Find(type) ?? CreateSystemData(type)).Instance;

        public SystemHandle GetExistingSystem<T>() => Find(typeof(T))?.Handle ?? default;
        public SystemHandle GetExistingSystem(Type type) => Find(type)?.Handle ?? default;
        public T GetExistingSystemManaged<T>() where T : ComponentSystemBase => Find(typeof(T))?.Instance as T;

        public void DestroySystem(SystemHandle system)
        {
            var data = system.Data;
            if (data == null || !systems.Remove(data)) return;

            data.Run(d =>
            {
                if (d.Instance is ComponentSystemBase managed)
                {
                    managed.DestroyInternal();
                }
                else
                {
                    var state = new SystemState(d);
                    ((ISystem)d.Instance).OnDestroy(ref state);
                }
            });

            foreach (var group in Systems.OfType<ComponentSystemGroup>()) group.RemoveSystemFromUpdateList(system);
            EntityManager.DestroyEntity(data.Handle.m_Entity);
        }

        /// <summary>Updates the three root groups, as a frame of the player loop does.</summary>
        public void Update()
        {
            GetExistingSystemManaged<InitializationSystemGroup>()?.m_State.Update();
            GetExistingSystemManaged<SimulationSystemGroup>()?.m_State.Update();
            GetExistingSystemManaged<PresentationSystemGroup>()?.m_State.Update();
        }

        public void Dispose()
        {
            if (!IsCreated) return;

            ScriptBehaviourUpdateOrder.RemoveWorldFromPlayerLoop(this);
            foreach (var system in systems.ToArray().Reverse()) DestroySystem(system.Handle);
            IsCreated = false;
            all.Remove(this);

            if (DefaultGameObjectInjectionWorld == this)
            {
                DefaultGameObjectInjectionWorld = null;
            }
        }

        public override string ToString() => Name;
    }

    [Flags]
    public enum WorldFlags
    {
        None = 0,
        Live = 1,
        Editor = 2,
        Game = 4,
        Simulation = Live | Game,
        Conversion = 8,
        Staging = 16,
        Shadow = 32,
    }

    public readonly struct WorldUnmanaged
    {
        private readonly World world;

        internal WorldUnmanaged(World world)
        {
            this.world = world;
        }

        public bool IsCreated => world != null && world.IsCreated;
        public EntityManager EntityManager => world.EntityManager;
        public ref readonly TimeData Time => ref world.Time;
        public string Name => world.Name;

        public SystemHandle GetExistingUnmanagedSystem<T>() where T : struct, ISystem => world.GetExistingSystem<T>();

        /// <summary>
        /// Each call returns a ref into a one-element array built for that call, so fields written
        /// into the returned struct itself are not kept between calls, unlike Unity, which returns
        /// a ref to the state the world holds.
        /// </summary>
        public ref SystemState ResolveSystemStateRef(SystemHandle system)
        {
            var state = new[] { new SystemState(system.Data) };
            return ref state[0];
        }
    }
}
