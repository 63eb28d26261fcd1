/*
 * Snapshots each rigid body's transform and velocity into InterpolateTransformData once per
 * physics step, giving later interpolation a previous state to blend from. It runs after the
 * simulation but before ExportPhysicsWorld writes the step's results back, so LocalTransform still
 * holds the pose from before this step.
 */
using Unity.Burst;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Rentanix.DotsCity.Hybrid.Core
{
    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    [UpdateBefore(typeof(ExportPhysicsWorld))]
    [UpdateAfter(typeof(PhysicsSimulationGroup))]
    [BurstCompile]
    public partial struct InterpolateStateRecorderSystem : ISystem
    {
        private EntityQuery m_Query;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            m_Query = SystemAPI.QueryBuilder()
                .WithAll<PhysicsWorldIndex, PhysicsVelocity, LocalTransform>()
                .WithAllRW<InterpolateTransformData>().Build();

            // Only bodies in physics world 0 are recorded; entities in any other physics world are
            // ignored.
            m_Query.SetSharedComponentFilter(new PhysicsWorldIndex() { Value = 0 });
            state.RequireForUpdate(m_Query);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new SaveTransformJob()
                .Schedule(m_Query, state.Dependency);
        }

        [BurstCompile]
        [WithAll(typeof(PhysicsWorldIndex))]
        partial struct SaveTransformJob : IJobEntity
        {
            public void Execute(ref InterpolateTransformData interpolateData,
                in PhysicsVelocity physicsVelocity,
                in LocalTransform localTransform)
            {
                // Only rotation and position are stored; any scale on LocalTransform is dropped.
                interpolateData.PreviousTransform = new RigidTransform(localTransform.Rotation, localTransform.Position);
                interpolateData.PreviousVelocity = physicsVelocity;
            }
        }
    }
}
