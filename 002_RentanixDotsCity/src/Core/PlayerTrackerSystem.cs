/*
 * Each frame copies the world position and rotation of the single PlayerTag entity onto every
 * entity tagged PlayerTrackerTag.
 */
using Rentanix.DotsCity.Simulation.General;
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    [BurstCompile, UpdateInGroup(typeof(MainThreadInitGroup))]
    public partial struct PlayerTrackerSystem : ISystem
    {
        private EntityQuery playerQuery;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            playerQuery = SystemAPI.QueryBuilder().WithAll<PlayerTag, LocalToWorld>().Build();
            // The system does not update while no player entity exists.
            state.RequireForUpdate(playerQuery);
        }
        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // GetSingleton needs exactly one match, so with several players the trackers stay
            // unchanged this frame.
            if (playerQuery.CalculateEntityCount() != 1)
            {
                return;
            }
            var playerTransform = playerQuery.GetSingleton<LocalToWorld>();
            foreach (var localTransform in SystemAPI.Query<RefRW<LocalTransform>>().WithAll<PlayerTrackerTag>())
            {
                // Only position and rotation are copied; each tracker's own scale is kept.
                localTransform.ValueRW.Position = playerTransform.Position;
                localTransform.ValueRW.Rotation = playerTransform.Rotation;
            }
        }
    }
}
