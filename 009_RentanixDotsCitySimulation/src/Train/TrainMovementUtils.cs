using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Train
{
    public static class TrainMovementUtils
    {
        /// <summary>
        /// The pose of a train car after deltaTime: it moves at its speed along its rail line (the
        /// segment to its waypoint, pulled back onto it when off it, see TramRailMovementUtils), never
        /// past the end of its path.
        /// </summary>
        public static void Calculate(
            in PathGraphSystem.Singleton graph,
            in TrafficPathComponent trafficPathComponent,
            in TrafficDestinationComponent trafficDestinationComponent,
            in TrafficSettingsComponent trafficSettingsComponent,
            in SpeedComponent speedComponent,
            in LocalTransform transform,
            in TrafficRailConfigReference trafficRailConfig,
            float deltaTime,
            out float3 nextPosition,
            out quaternion nextRotation)
        {
            var movement = new TrafficMovementComponent { CurrentCalculatedRotation = transform.Rotation };

            TramRailMovementUtils.CalculateRailMovement(in trafficPathComponent, in movement, in trafficSettingsComponent, default, in speedComponent, in transform,
                in trafficRailConfig, deltaTime, false, out var velocity, out nextRotation);

            var step = velocity * deltaTime;
            var length = math.length(step);

            if (length > trafficDestinationComponent.DistanceToEndOfPath)
            {
                step *= math.max(trafficDestinationComponent.DistanceToEndOfPath, 0) / length;
            }

            nextPosition = transform.Position + step;
        }
    }
}
