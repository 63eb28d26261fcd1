/*
 * Sets each handled wheel's local transform from its input transform before the transform group
 * runs, using a parallel job: the wheel drops along the input's up axis by the current suspension
 * length, the origin offset is subtracted, and it spins about its right axis by the output angle.
 */
namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    using Unity.Burst;
    using Unity.Entities;

    [UpdateInGroup(typeof(BeforeTransformGroup))]
    [BurstCompile]
    public partial struct WheelTransformSystem : ISystem
    {
        EntityQuery updateQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder().WithAll<WheelInput, WheelHandlingTag>().Build();
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            TransformJob job = new TransformJob();           
            state.Dependency = job.ScheduleParallel(state.Dependency);
        }

        [WithAll(typeof(WheelHandlingTag))]
        [BurstCompile]
        public partial struct TransformJob : IJobEntity
        {           
            void Execute(ref Unity.Transforms.LocalTransform transform, in WheelInput input, in WheelContact contact, in WheelOutput output, in WheelOrigin wheelOrigin)
            {
                Unity.Mathematics.RigidTransform localTransform = input.LocalTransform;
                // For example, a suspension length of 0.3 puts the wheel 0.3 units below the input
                // position along its rotated up axis, then the offset is removed.
                transform.Position = localTransform.pos - Unity.Mathematics.math.rotate(localTransform.rot, Unity.Mathematics.math.up()) * contact.CurrentSuspensionLength - wheelOrigin.Offset;

                // An InversionValue of -1 flips the right axis, so the same output angle spins the
                // wheel the opposite way.
                transform.Rotation = Unity.Mathematics.math.mul(localTransform.rot,
                    Unity.Mathematics.quaternion.AxisAngle(Unity.Mathematics.math.right() * wheelOrigin.InversionValue, output.Rotation));
            }
        }
    }
}
