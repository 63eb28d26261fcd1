using DotsCity.Tests.Car;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Rentanix.DotsCity.Simulation.Mono;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Mathematics;
using Xunit;

namespace DotsCity.Tests.CarRoutes
{
    public class CustomInputTests
    {
        [Fact]
        public void ACarWhoseVehicleTheGameControlsIsSteeredByItsSteeringAngle()
        {
            using var city = new CarEntityTests.CarCity(6, settings => settings.CarPrefabs[0].AddComponent<SimpleVehicleController>().maxWheelTurnAngle = 40);
            var previous = new System.Collections.Generic.Dictionary<Unity.Entities.Entity, float>();
            var turned = false;

            // Of six cars one soon turns at the crossroad. The input is set before a car moves in a
            // frame (at most one fixed step in these short frames): it steers by the last frame's angle.
            for (int i = 0; i < 2400 && !turned; i++)
            {
                city.City.Frames(1, 1f / 120);

                foreach (var car in city.Cars)
                {
                    var max = city.Get<CustomSteeringData>(car).MaxSteeringAngle;
                    var input = city.Get<VehicleInputReader>(car);
                    Assert.Equal(math.radians(40f), max, 4);
                    // An idle car (at a dead end) is left to the idle input.
                    if (previous.TryGetValue(car, out var angle) && !city.EntityManager.IsComponentEnabled<TrafficIdleTag>(car)) Assert.Equal(angle / max, input.SteeringInput, 4);
                    turned = turned || (math.abs(input.SteeringInput) > 0.05f && input.Throttle > 0);
                    previous[car] = city.Get<TrafficMovementComponent>(car).SteeringAngle;
                }
            }

            Assert.True(turned);
        }
    }
}
