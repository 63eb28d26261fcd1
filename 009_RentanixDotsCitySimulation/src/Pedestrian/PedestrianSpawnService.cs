/*
 * A scene singleton MonoBehaviour lets managed code request pedestrian spawns from
 * PedestrianSpawnQueueSystem in the default world.
 */
using Rentanix.DotsCity.Core;
using Rentanix.Extensions;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public class PedestrianSpawnService : SingletonMonoBehaviour<PedestrianSpawnService>
    {
        private EntityQuery eventQueueQuery;

        private EntityManager EntityManager
        {
            get
            {
                return World.DefaultGameObjectInjectionWorld.EntityManager;
            }
        }

        private void Start()
        {
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianSpawnQueueSystem, StructuralSystemGroup>(true);

            // IncludeSystems is required because the Singleton component sits on the system
            // entity, which normal queries skip.
            eventQueueQuery = new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithAll<PedestrianSpawnQueueSystem.Singleton>().WithOptions(EntityQueryOptions.IncludeSystems).Build(EntityManager);
        }

        /// <summary>
        /// Spawn can only run after Start has built the query, and GetSingleton needs exactly one
        /// matching entity.
        /// </summary>
        public void Spawn(Entity nodeEntity, int skinIndex = -1)
        {
            eventQueueQuery.GetSingleton<PedestrianSpawnQueueSystem.Singleton>().AddSpawnEvent(nodeEntity, skinIndex);
        }
    }
}
