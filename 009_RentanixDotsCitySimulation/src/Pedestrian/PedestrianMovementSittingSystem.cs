/*
 * Eases pedestrians into or out of a bench seat on each fixed step, blending rotation and
 * position, and enables SeatAchievedTargetTag once they are close enough and facing the right way.
 * The query and the job's attributes use the same filter: both movement tags, with the achieved
 * tag disabled. Once the tag is enabled, the entity leaves both until something disables the tag
 * again. Speeds and the arrival distance come from the BenchConfigReference singleton.
 */
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(PedestrianFixedSimulationGroup))]
    [BurstCompile]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct PedestrianMovementSittingSystem : ISystem
    {
        /// <summary>
        /// Cosine threshold for facing the target: 0.99 allows roughly 8 degrees between the
        /// current forward and the target forward.
        /// </summary>
        private const float TargetDirectionDot = 0.99f;
        
        private EntityQuery updateGroup;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            updateGroup = SystemAPI.QueryBuilder()
             .WithAll<CustomMovementTag, BenchCustomMovementTag>()
             .WithDisabled<SeatAchievedTargetTag>()
             .Build();

            // The system skips its update entirely while no pedestrian is still moving to or from
            // a seat.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Throws if the bench config singleton is missing, so it must exist before the first
            // update.
            var benchConfigReference = SystemAPI.GetSingleton<BenchConfigReference>();

            var job = new MovementSittingJob
            {
                BenchConfigReference = benchConfigReference,
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime,
            };

            state.Dependency = job.Schedule(state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(CustomMovementTag), typeof(BenchCustomMovementTag))]
        [WithDisabled(typeof(SeatAchievedTargetTag))]
        public partial struct MovementSittingJob : IJobEntity
        {
            [ReadOnly]
            public BenchConfigReference BenchConfigReference;

            [ReadOnly]
            public float DeltaTime;

            /// <summary>
            /// The enabled bit is written through the query, which lists the tag as disabled, so
            /// setting it removes the entity from later runs.
            /// </summary>
            void Execute(Entity entity, ref LocalTransform transform, EnabledRefRW<SeatAchievedTargetTag> seatAchievedTargetTagRW, in SeatSlotLinkedComponent seatSlotLinkedComponent)
            {
                var prevPosition = transform.Position;

                // Speed times delta is used as a slerp fraction, not an angle; a value above 1
                // snaps straight to the target.
                var yawSpeed = BenchConfigReference.Config.Value.SittingRotationSpeed * DeltaTime;

                float3 startPosition = default;
                float3 endPosition = default;
                quaternion targetRotation = default;

                // SittingIn heads to the seat and takes the seat's rotation; SittingOut heads back
                // to the entry point facing along the flattened exit direction.
                switch (seatSlotLinkedComponent.SitState)
                {
                    case SitState.SittingIn:
                        endPosition = seatSlotLinkedComponent.SeatPosition;
                        startPosition = seatSlotLinkedComponent.EnterSeatPosition;
                        (startPosition - endPosition).Flat();

                        targetRotation = seatSlotLinkedComponent.SeatRotation;
                        break;
                    case SitState.SittingOut:
                        endPosition = seatSlotLinkedComponent.EnterSeatPosition;
                        startPosition = seatSlotLinkedComponent.SeatPosition;

                        targetRotation = quaternion.LookRotation((endPosition - startPosition).Flat(), math.up());
                        break;
                }

                var nextRotation = math.slerp(transform.Rotation, targetRotation, yawSpeed);
                transform.Rotation = nextRotation;

                // Each step covers a fixed fraction of the remaining gap: with speed 2 and delta
                // 0.02, 4% of it. The approach slows and never lands exactly, which is why arrival
                // uses a distance threshold.
                var nextPosition = math.lerp(prevPosition, endPosition, BenchConfigReference.Config.Value.SittingMovementSpeed * DeltaTime);
                transform.Position = nextPosition;

                var forwardVector = transform.Forward();
                var distSequre = math.distancesq(nextPosition, endPosition);
                var dot = math.dot(math.mul(targetRotation, math.forward()), forwardVector);

                // Arrival needs both conditions, so a pedestrian can sit at the point while still
                // turning.
                if (distSequre <= BenchConfigReference.Config.Value.SitPointDistanceSQ && dot >= TargetDirectionDot)
                {
                    seatAchievedTargetTagRW.ValueRW = true;
                }
            }
        }
    }
}
