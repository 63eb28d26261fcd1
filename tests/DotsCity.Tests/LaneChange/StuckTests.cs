/*
 * Checks that a car held at a red light longer than the antistuck obstacleStuckTime of 1 s goes
 * back to the pool, which shows as its PooledEventTag becoming enabled. Up to 3600 frames run on
 * the generated city. In each frame the car counts as held when its speed is zero and the light
 * ahead is red. heldSince keeps the start of the current hold and resets to -1 when the hold ends.
 * Pooling must come 1 to 2.2 s after that start.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.Gameplay.Road;
using Xunit;
using static DotsCity.Tests.Traffic.TrafficTests;

namespace DotsCity.Tests.LaneChange
{
    public class StuckTests
    {
        [Fact]
        public void ACarHeldUpAtARedLightPastItsStuckTimeGoesBackToThePool()
        {
            using var traffic = new TrafficCity(1, RoadGenerationTests.City(), configs: go =>
                RoadScene.SetField(go.AddComponent<TrafficAntistuckConfigAuthoring>(), "obstacleStuckTime", 1f));
            traffic.City.Frames(3);
            var car = traffic.Cars.Single();
            var manager = traffic.City.EntityManager;
            var heldSince = -1f;

            for (int i = 0; i < 3600 && !manager.IsComponentEnabled<PooledEventTag>(car); i++)
            {
                var held = traffic.Get<SpeedComponent>(car).Value == 0 && traffic.LightAhead(car) == LightState.Red;
                heldSince = held ? (heldSince < 0 ? (float)traffic.City.World.Time.ElapsedTime : heldSince) : -1;
                traffic.City.Frames(1);
            }

            Assert.True(manager.IsComponentEnabled<PooledEventTag>(car));
            Assert.True(heldSince >= 0);
            // The lower bound is the configured stuck time; pooling before it would fail.
            Assert.InRange((float)traffic.City.World.Time.ElapsedTime - heldSince, 1f, 2.2f);
        }
    }
}
