// Stand-in for Unity.Entities (Unity engine): the default world the player creates, and its place in the player loop.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Unity.Entities
{
    public static class DefaultWorldInitialization
    {
        /// <summary>Creates the default world with every system that is not [DisableAutoCreation] and runs in it, and hooks it into the player loop.</summary>
        public static World Initialize(string defaultWorldName, bool editorWorld = false)
        {
            var world = new World(defaultWorldName);
            World.DefaultGameObjectInjectionWorld = world;
            // The default world is a local simulation: its systems are the Default and LocalSimulation ones, as in Unity.
            AddSystemsToRootLevelSystemGroups(world, GetAllSystems(WorldSystemFilterFlags.Default | WorldSystemFilterFlags.LocalSimulation));
            ScriptBehaviourUpdateOrder.AppendWorldToCurrentPlayerLoop(world);
            return world;
        }

        public static IReadOnlyList<Type> GetAllSystems(WorldSystemFilterFlags filter)
        {
            return LoadedTypes()
                .Where(t => IsSystemType(t) && !t.IsDefined(typeof(DisableAutoCreationAttribute), false) && (Filter(t) & filter) != 0)
                .OrderBy(t => t.FullName, StringComparer.Ordinal)
                .ToList();
        }

        /// <summary>The types of this assembly and of every loaded assembly that uses it.</summary>
        internal static IEnumerable<Type> LoadedTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => a == typeof(World).Assembly || a.GetReferencedAssemblies().Any(r => r.Name == typeof(World).Assembly.GetName().Name))
                .SelectMany(a =>
                {
                    try
                    {
                        return a.GetTypes();
                    }
                    catch (ReflectionTypeLoadException e)
                    {
                        return e.Types.Where(t => t != null).ToArray();
                    }
                });
        }

        internal static bool IsSystemType(Type type) =>
            !type.IsAbstract && !type.ContainsGenericParameters &&
            (typeof(ComponentSystemBase).IsAssignableFrom(type) || (type.IsValueType && typeof(ISystem).IsAssignableFrom(type)));

        internal static WorldSystemFilterFlags Filter(Type type)
        {
            var attribute = type.GetCustomAttribute<WorldSystemFilterAttribute>();
            if (attribute != null) return attribute.FilterFlags;

            // A system with no filter of its own takes the child default of its group.
            var group = type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType;
            var groupAttribute = group?.GetCustomAttribute<WorldSystemFilterAttribute>();
            return groupAttribute?.ChildDefaultFilterFlags ?? WorldSystemFilterFlags.Default;
        }

        /// <summary>Creates the systems and each one's group, adds every system to its group's update list and sorts the groups.</summary>
        public static void AddSystemsToRootLevelSystemGroups(World world, IEnumerable<Type> systemTypes)
        {
            var roots = new[] { typeof(InitializationSystemGroup), typeof(SimulationSystemGroup), typeof(PresentationSystemGroup) };
            foreach (var root in roots) world.GetOrCreateSystemManaged(root);

            var types = systemTypes.ToList();
            foreach (var type in types) world.GetOrCreateSystem(type);

            foreach (var type in types.Where(t => !roots.Contains(t)))
            {
                var groupType = type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType ?? typeof(SimulationSystemGroup);
                var group = (ComponentSystemGroup)world.GetOrCreateSystemManaged(groupType);
                group.AddSystemToUpdateList(world.Find(type).Handle);
            }

            foreach (var group in world.Systems.OfType<ComponentSystemGroup>().ToArray()) group.SortSystems();
        }
    }

    public static class ScriptBehaviourUpdateOrder
    {
        private static readonly Dictionary<World, Action[]> hooks = new Dictionary<World, Action[]>();

        /// <summary>Initialization at the start of the frame, simulation after Update, presentation after LateUpdate.</summary>
        public static void AppendWorldToCurrentPlayerLoop(World world)
        {
            Action initialization = () => world.GetExistingSystemManaged<InitializationSystemGroup>()?.m_State.Update();
            Action simulation = () => world.GetExistingSystemManaged<SimulationSystemGroup>()?.m_State.Update();
            Action presentation = () => world.GetExistingSystemManaged<PresentationSystemGroup>()?.m_State.Update();
            UnityEngine.PlayerLoopHost.Initialization += initialization;
            UnityEngine.PlayerLoopHost.AfterUpdate += simulation;
            UnityEngine.PlayerLoopHost.AfterLateUpdate += presentation;
            hooks[world] = new[] { initialization, simulation, presentation };
        }

        internal static void RemoveWorldFromPlayerLoop(World world)
        {
            if (!hooks.Remove(world, out var actions)) return;

            UnityEngine.PlayerLoopHost.Initialization -= actions[0];
            UnityEngine.PlayerLoopHost.AfterUpdate -= actions[1];
            UnityEngine.PlayerLoopHost.AfterLateUpdate -= actions[2];
        }
    }
}
