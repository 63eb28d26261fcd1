/*
 * Schedules one single-threaded job per update, chained on state.Dependency. The job visits
 * entities whose PropsResetTag is enabled. WithPresent lets PropsDamagedTag match whether it is
 * enabled or not, so undamaged props flagged for reset are covered too.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// Puts each prop flagged for reset (PropsResetTag) back where it stood, at rest and no longer
    /// damaged; a prop with its own reset then gets PropsCustomResetTag for its system to finish.
    /// </summary>
    [BurstCompile]
    [DisableAutoCreation]
    [UpdateInGroup(typeof(LateEventGroup))]
    [UpdateAfter(typeof(PropsCullSystem))]
    [UpdateBefore(typeof(LightPropResetSystem))]
    public partial struct PropsResetSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            // Uses Schedule rather than ScheduleParallel; the lookups are read and written only
            // for the entity being visited.
            state.Dependency = new PropsResetJob
            {
                PhysicsVelocityLookup = SystemAPI.GetComponentLookup<PhysicsVelocity>(),
                PropsCustomResetLookup = SystemAPI.GetComponentLookup<PropsCustomResetTag>(),
            }.Schedule(state.Dependency);
        }

        [WithPresent(typeof(PropsDamagedTag))]
        private partial struct PropsResetJob : IJobEntity
        {
            public ComponentLookup<PhysicsVelocity> PhysicsVelocityLookup;
            public ComponentLookup<PropsCustomResetTag> PropsCustomResetLookup;

            private void Execute(Entity entity, ref LocalTransform transform, in PropsComponent propsComponent, EnabledRefRW<PropsResetTag> propsResetTagRW, EnabledRefRW<PropsDamagedTag> propsDamagedTagRW)
            {
                transform.Position = propsComponent.InitialPosition;
                // The rotation is rebuilt from the stored forward with world up. The safe variant
                // copes with a forward that is zero or parallel to up.
                transform.Rotation = quaternion.LookRotationSafe(propsComponent.InitialForward, math.up());
                // Clearing PropsResetTag drops the entity out of the job's query, so each reset
                // runs only once.
                propsResetTagRW.ValueRW = false;
                propsDamagedTagRW.ValueRW = false;

                if (PhysicsVelocityLookup.HasComponent(entity))
                {
                    // Assigning default zeroes both linear and angular velocity, and only for
                    // props that have a PhysicsVelocity.
                    PhysicsVelocityLookup[entity] = default;
                }

                if (PropsCustomResetLookup.HasComponent(entity))
                {
                    // Enables the tag only on props that already have PropsCustomResetTag; nothing
                    // is added.
                    PropsCustomResetLookup.SetComponentEnabled(entity, true);
                }
            }
        }
    }
}
