/*
 * Moves entities carrying CullPhysicsTag that are in camera view, or pre-initialised there, and
 * are neither in permitted range nor event-culled, back into physics world index 0. For each, it
 * queues a velocity reset and, when an interpolation buffer exists, adds smoothing seeded with the
 * same linear velocity. All edits go through the command buffer and apply at playback.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;

namespace Rentanix.DotsCity.Core
{
    [WithNone(typeof(InPermittedRangeTag), typeof(CulledEventTag))]
    [WithAny(typeof(InViewOfCameraTag), typeof(PreInitInCameraTag))]
    [WithAll(typeof(PhysicsWorldIndex), typeof(CullPhysicsTag))]
    [BurstCompile]
    public partial struct RevertPhysicsJob : IJobEntity
    {
        public EntityCommandBuffer CommandBuffer;

        [ReadOnly]
        public ComponentLookup<VelocityComponent> VelocityLookup;

        [ReadOnly]
        public ComponentLookup<PhysicsVelocity> PhysicsVelocityLookup;

        [ReadOnly]
        public ComponentLookup<Static> StaticLookup;

        [ReadOnly]
        public ComponentLookup<PhysicsGraphicalInterpolationBuffer> PhysicsGraphicalInterpolationLookup;

        private void Execute(Entity entity)
        {
            var linearVelocity = default(float3);

            // Static entities and those without PhysicsVelocity get no velocity write; for the
            // rest, angular velocity is always reset to zero.
            if (!StaticLookup.HasComponent(entity) && PhysicsVelocityLookup.HasComponent(entity))
            {
                var physicsVelocity = default(PhysicsVelocity);

                // Without VelocityComponent, linear velocity stays zero, so the body restarts at
                // rest and smoothing also starts from zero.
                if (VelocityLookup.HasComponent(entity))
                {
                    linearVelocity = VelocityLookup[entity].Value;
                    physicsVelocity.Linear = linearVelocity;
                }

                CommandBuffer.SetComponent<PhysicsVelocity>(entity, physicsVelocity);
            }

            CommandBuffer.SetSharedComponent(entity, new PhysicsWorldIndex(0u));

            if (PhysicsGraphicalInterpolationLookup.HasComponent(entity))
                CommandBuffer.AddComponent(entity, new PhysicsGraphicalSmoothing() { CurrentVelocity = new PhysicsVelocity() { Linear = linearVelocity } });
        }
    }
}
