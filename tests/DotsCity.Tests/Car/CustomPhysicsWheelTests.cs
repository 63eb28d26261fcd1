using System.Linq;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Custom;
using Rentanix.DotsCity.Simulation.Mono;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Car
{
    public class CustomPhysicsWheelTests
    {
        [Fact]
        public void ACustomPhysicsCarSteersAndRollsItsWheelsByItsInput()
        {
            using var city = new CarEntityTests.CarCity(6, settings =>
            {
                settings.TrafficSettingsConfig.EntityType = EntityType.PureEntityCustomPhysics;
                settings.CarPrefabs[0].AddComponent<SimpleVehicleController>().maxWheelTurnAngle = 40;
            });

            float Steer(Entity wheel)
            {
                var right = math.rotate(city.Get<LocalTransform>(wheel).Rotation, new float3(1, 0, 0));
                return math.atan2(-right.z, right.x);
            }

            // Of six cars one soon turns at the crossroad: its front wheels (the first two) steer by its input at the
            // game vehicle's 40 degrees of lock, the rear ones keep straight.
            city.FramesUntil(() => city.Cars.Any(car => math.abs(city.Get<VehicleInput>(car).Steering) > 0.1f
                && math.abs(Steer(city.Wheels(car)[0]) - city.Get<VehicleInput>(car).Steering * math.radians(40)) < 0.01f
                && math.abs(Steer(city.Wheels(car)[3])) < 0.001f), 2400);

            // A car on its way rolls its wheels (0.35 m tall) with its speed, and they stay on the road where the prefab put them.
            var driving = city.Cars.First(car => city.Get<SpeedComponent>(car).Value > 3);
            var wheel = city.Wheels(driving)[3];
            var spin = city.Get<WheelOutput>(wheel).Rotation;
            city.City.Frames(1);
            Assert.NotEqual(spin, city.Get<WheelOutput>(wheel).Rotation);
            Assert.InRange(city.Get<VehicleOutput>(driving).MaxWheelRotationSpeed * 0.35f / city.Get<SpeedComponent>(driving).Value, 0.9f, 1.1f);
            Assert.True(math.distance(city.Get<LocalTransform>(wheel).Position, new float3(0.8f, 0.35f, -1.4f)) < 0.001f);
        }
    }
}
