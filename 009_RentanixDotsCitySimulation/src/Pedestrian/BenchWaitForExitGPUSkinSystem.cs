/*
 * Each late-event update, picks up GPU-skinned pedestrians waiting to leave a bench whose
 * animation transition is finished. Once such a pedestrian's current animation hash equals one of
 * the movement hashes, it marks the linked seat slot as exited and disables the waiting tag. The
 * hash array is allocated once in OnCreate, only read by the job, and released in OnDestroy.
 */
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(LateEventGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct BenchWaitForExitGPUSkinSystem : ISystem
    {
        /// <summary>
        /// Persistent allocation owned by this system; it must outlive every scheduled job and is
        /// disposed only in OnDestroy.
        /// </summary>
        private NativeArray<int> movementsHashes;
        private EntityQuery updateGroup;

        public void OnCreate(ref SystemState state)
        {
            movementsHashes = PedestrianGPUAnimationsConstans.GetMovementHashes(Allocator.Persistent);
            updateGroup = SystemAPI.QueryBuilder()
                .WithDisabled<HasAnimTransitionTag>()
                .WithAll<BenchWaitForExitTag, GPUSkinTag, HasSkinTag>()
                .Build();
            // No update runs while no entity matches the query.
            state.RequireForUpdate(updateGroup);
        }

        [BurstCompile]
        public void OnDestroy(ref SystemState state)
        {
            movementsHashes.Dispose();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            var defaultQueryJob = new GPUWaitForExitJob()
            {
                MovementsHashes = movementsHashes,
            };

            // Scheduled on a single worker thread over entities matching the job's attributes.
            defaultQueryJob.Schedule();
        }

        [WithDisabled(new System.Type[] { typeof(Rentanix.AnimationBaker.Entities.HasAnimTransitionTag) })]
        [WithAll(new System.Type[] { typeof(Rentanix.DotsCity.Simulation.Pedestrian.State.BenchWaitForExitTag), typeof(Rentanix.AnimationBaker.Entities.GPUSkinTag), typeof(HasSkinTag) })]
        [BurstCompile]
        public partial struct GPUWaitForExitJob : IJobEntity
        {
            [ReadOnly]
            public NativeArray<int> MovementsHashes;

            void Execute(ref SeatSlotLinkedComponent seatSlotLinkedComponent, in SkinAnimatorData skinAnimatorData, EnabledRefRW<Rentanix.DotsCity.Simulation.Pedestrian.State.BenchWaitForExitTag> benchWaitForExitTagRW)
            {
                // Linear scan over the movement hashes; any match ends the wait, so order only
                // affects how soon the loop breaks.
                for (int y = 0; y < MovementsHashes.Length; y++)
                {
                    var targetHash = MovementsHashes[y];
                    var currentHash = skinAnimatorData.CurrentAnimationHash;

                    if (currentHash == targetHash)
                    {
                        seatSlotLinkedComponent.Exited = true;
                        // Disabling the tag drops the entity from both queries, so each pedestrian
                        // is marked exited once.
                        benchWaitForExitTagRW.ValueRW = false;
                        break;
                    }
                }
            }
        }
    }
}
