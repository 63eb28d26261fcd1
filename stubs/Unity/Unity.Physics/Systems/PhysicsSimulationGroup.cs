// Stand-in for Unity.Physics.Systems (Unity engine): just what this project calls.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics.Systems
{
    /// <summary>
    /// Steps physics world 0, before the systems of the group run: each moving body goes by its velocity, and dynamic bodies lose
    /// velocity to their damping. There is no contact solver, so no gravity either: bodies would fall through the ground.
    /// </summary>
    [UpdateInGroup(typeof(PhysicsSystemGroup))]
    [UpdateAfter(typeof(PhysicsInitializeGroup))]
    public class PhysicsSimulationGroup : ComponentSystemGroup
    {
        protected override void OnUpdate()
        {
            float deltaTime = Time.DeltaTime;
            var motions = SystemAPI.GetSingleton<PhysicsWorldSingleton>().PhysicsWorld.Motions;

            for (int i = 0; i < motions.Length; i++)
            {
                ref var motion = ref motions[i];
                var angular = motion.Velocity.Angular;
                float angle = math.length(angular) * deltaTime;

                motion.Position += motion.Velocity.Linear * deltaTime;
                if (angle > 0) motion.Rotation = math.normalize(math.mul(motion.Rotation, quaternion.AxisAngle(math.normalize(angular), angle)));

                motion.Velocity.Linear *= math.clamp(1f - motion.Damping.Linear * deltaTime, 0f, 1f);
                motion.Velocity.Angular *= math.clamp(1f - motion.Damping.Angular * deltaTime, 0f, 1f);
            }

            base.OnUpdate();
        }
    }
}
