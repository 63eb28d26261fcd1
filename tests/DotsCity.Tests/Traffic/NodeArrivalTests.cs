using System.Linq;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.Gameplay.Road;
using Xunit;

namespace DotsCity.Tests.Traffic
{
    public class NodeArrivalTests
    {
        [Fact]
        public void ACarReachingAParkingNodeParksThereAndStops()
        {
            using var traffic = new TrafficTests.TrafficCity(1, RoadGenerationTests.City(), configs: go => go.AddComponent<TrafficParkingConfigAuthoring>());
            traffic.City.Frames(3);
            var car = traffic.Cars.Single();
            var node = traffic.Get<TrafficDestinationComponent>(car).DestinationNode;
            var settings = traffic.Get<TrafficNodeSettingsComponent>(node);
            settings.TrafficNodeType = TrafficNodeType.ParkingPoint;
            traffic.City.EntityManager.SetComponentData(node, settings);

            RoadGenerationTests.FramesUntil(traffic.City, () => traffic.Get<TrafficDestinationComponent>(car).CurrentNode == node);
            traffic.City.Frames(120);

            Assert.Equal(TrafficIdleState.Parking, traffic.Get<TrafficStateComponent>(car).TrafficIdleState);
            Assert.True(traffic.City.EntityManager.IsComponentEnabled<TrafficIdleTag>(car));
            Assert.True(traffic.City.EntityManager.IsComponentEnabled<TrafficEnteredTriggerNodeTag>(car));
            Assert.Equal(0, traffic.Get<Rentanix.DotsCity.Simulation.Car.SpeedComponent>(car).Value, 2);
        }
    }
}
