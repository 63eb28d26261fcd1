/*
 * Flags props that have been knocked out of place. Each update, a parallel job checks every
 * undamaged prop in physics world 0 whose process-damage tag is still off. It enables that tag
 * once the prop has moved or turned past fixed limits, leaving the tag for other code to act on.
 */
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    [BurstCompile]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [UpdateInGroup(typeof(LateEventGroup))]
    public partial struct PropsDamageSystem : ISystem
    {
        /// <summary>
        /// Compared against the squared distance, so a prop must shift more than about 0.32 units
        /// (0.32² ≈ 0.102).
        /// </summary>
        const float MaxDiffDistance = 0.1f;
        const int MaxAngle = 5;

        private EntityQuery m_Query;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            m_Query = SystemAPI.QueryBuilder().WithDisabled<PropsDamagedTag>().WithDisabledRW<PropsProcessDamageTag>().WithAll<PhysicsWorldIndex, PropsComponent, LocalTransform>().Build();
            m_Query.SetSharedComponentFilter(new PhysicsWorldIndex { Value = 0 });
            // The system skips its update while no prop matches.
            state.RequireForUpdate(m_Query);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            PropsDamageJob job = new PropsDamageJob()
            {
            };

            state.Dependency = job.ScheduleParallel(m_Query, state.Dependency);
        }

        [WithAll(typeof(PhysicsWorldIndex))]
        [WithDisabled(typeof(PropsDamagedTag))]
        [BurstCompile]
        private partial struct PropsDamageJob : IJobEntity
        {
            public void Execute(ref PropsComponent propsComponent, EnabledRefRW<PropsProcessDamageTag> propsProcessDamageTagRW, in LocalTransform transform)
            {
                // The squared length avoids a square root. For example, a 0.3-unit shift gives
                // 0.09, which stays under the limit.
                var diff = math.lengthsq(propsComponent.InitialPosition - transform.Position);
                var diffAngle = Vector3.Angle((Vector3)transform.Forward(), (Vector3)propsComponent.InitialForward);

                if (diff > MaxDiffDistance || diffAngle > MaxAngle)
                {
                    // The tag is only switched on here, so the query drops this prop from later
                    // updates.
                    propsProcessDamageTagRW.ValueRW = true;
                }
            }
        }
    }
}
