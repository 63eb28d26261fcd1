/*
 * Switches off the enableable SpawnEventTag on matched entities each update, running in the
 * spawner group before PedestrianEntitySpawnerSystem.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(SpawnerGroup))]
    [UpdateBefore(typeof(PedestrianEntitySpawnerSystem))]
    [RequireMatchingQueriesForUpdate]
    public partial struct SpawnEventSystem : ISystem
    {
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            foreach (var item in SystemAPI.Query<EnabledRefRW<SpawnEventTag>>())
            {
                // Writing false disables the tag but keeps the component, so no structural change
                // is needed.
                item.ValueRW = false;
            }
        }
    }
}
