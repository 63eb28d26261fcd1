/*
 * Helpers that get or create a system in the default GameObject injection world and add it to a
 * group's update list, creating the group if needed. Both forms share AddToGroup and return the
 * system.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Creates systems the world does not create by itself ([DisableAutoCreation]) in the default
    /// world; a system that already exists is reused, so asking twice is harmless.
    /// </summary>
    public static class DefaultWorldUtils
    {
        public static WorldUnmanaged WorldUnmanaged => World.DefaultGameObjectInjectionWorld.Unmanaged;

        public static SystemHandle CreateAndAddSystemUnmanaged<TSystem, TGroup>(bool sortNow = false)
            where TSystem : struct, ISystem
            where TGroup : ComponentSystemGroup
        {
            // The default world must already exist; a null world fails on the next call.
            var world = World.DefaultGameObjectInjectionWorld;
            var system = world.GetOrCreateSystem<TSystem>();
            AddToGroup<TGroup>(world, system, sortNow);
            return system;
        }

        public static TSystem CreateAndAddSystemManaged<TSystem, TGroup>(bool sortNow = false)
            where TSystem : ComponentSystemBase
            where TGroup : ComponentSystemGroup
        {
            var world = World.DefaultGameObjectInjectionWorld;
            var system = world.GetOrCreateSystemManaged<TSystem>();
            AddToGroup<TGroup>(world, system.SystemHandle, sortNow);
            return system;
        }

        private static void AddToGroup<TGroup>(World world, SystemHandle system, bool sortNow) where TGroup : ComponentSystemGroup
        {
            var group = world.GetOrCreateSystemManaged<TGroup>();
            group.AddSystemToUpdateList(system);

            // Sorting now applies the group's ordering attributes at once; otherwise the order is
            // settled when the group next sorts.
            if (sortNow)
            {
                group.SortSystems();
            }
        }
    }
}
