/*
 * Checks one car's driver inputs against a fixed behaviour profile: its idle input time, how it
 * eases the throttle in, and how its turning speed follows the speed curve. The settings turn at
 * most 90 degrees, with an 11-point curve. The behaviour container keeps only its first behaviour,
 * pinned to a 1 to 1 idle time and a 2 to 2 acceleration. Throttle, speed and rotation are then
 * read after 30, 90 and 330 frames.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class DriverInputTests
    {
        [Fact]
        public void ADriverWaitsItsIdleInputTimeEasesTheThrottleInAndTurnsFasterWithSpeedAsTheCurveSays()
        {
            var road = RoadGenerationTests.Roads(new[] { new Vector3(0, 0, 0), new Vector3(400, 0, 0) });
            using var traffic = new TrafficCity(1, road, configs: go =>
            {
                var settings = go.GetComponent<TrafficSettings>().TrafficSettingsConfig;
                settings.RotationSpeed = 90;
                // The curve runs from 0.2 to 1.0 in steps of 0.08, since 0.2 + 0.08·10 = 1.0. At
                // standstill its first value gives 0.2 × 90 = 18.
                settings.RotationSpeedCurve = Enumerable.Range(0, 11).Select(i => 0.2f + 0.08f * i).ToArray();
                var container = ScriptableObject.CreateInstance<TrafficBehaviorConfigContainer>();
                container.UseRandomBehavior = true;
                // Only the first behaviour is kept, so random choice always picks the one pinned
                // here.
                container.Behaviors.RemoveRange(1, container.Behaviors.Count - 1);
                container.Behaviors[0].IdleInputDuration = new Vector2(1, 1);
                container.Behaviors[0].AccelerationRate = new Vector2(2, 2);
                RoadScene.SetField(go.AddComponent<TrafficBehaviorConfigAuthoring>(), "trafficBehaviorConfig", container);
            });
            traffic.City.Frames(30);
            var car = traffic.Cars.Single();

            Assert.Equal(0, traffic.Get<VehicleInputReader>(car).Throttle);
            Assert.Equal(0, traffic.Get<SpeedComponent>(car).Value);
            // Still stopped with no throttle, the car turns at the curve's zero-speed rate of 18.
            Assert.Equal(18, traffic.Get<TrafficRotationSpeedComponent>(car).Value, 3);

            traffic.City.Frames(60);

            // Partway through easing in, the throttle must sit strictly between none and full.
            Assert.InRange(traffic.Get<VehicleInputReader>(car).Throttle, 0.05f, 0.95f);
            Assert.True(traffic.Get<SpeedComponent>(car).Value > 0);

            traffic.City.Frames(240);

            // Rising above 18.5 shows the curve lifted the turn rate as the car sped up, and 90 is
            // the most it can reach.
            Assert.InRange(traffic.Get<TrafficRotationSpeedComponent>(car).Value, 18.5f, 90);
        }
    }
}
