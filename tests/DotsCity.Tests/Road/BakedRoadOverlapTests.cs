using System.Linq;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class BakedRoadOverlapTests
    {
        [Fact]
        public void ALaneNodeInViewIsUnavailableWhileACarStandsOnItAndTheSpawnerWaitsThere()
        {
            using var city = BakedRoadTests.BakedCross(2, culling: true);
            var entityManager = city.EntityManager;
            var node = BakedRoadTests.LaneAt(entityManager, new float3(2.9355f, 0, 8));
            var position = entityManager.GetComponentData<LocalTransform>(node).Position;
            bool Available(Unity.Entities.Entity lane) => entityManager.GetComponentData<TrafficNodeAvailableComponent>(lane).IsAvailable;
            float Nearest() => BakedRoadTests.All<TrafficTag>(entityManager).Min(c => math.distance(entityManager.GetComponentData<LocalTransform>(c).Position, position));

            // The eastbound car comes to the crossroad's red light on the node.
            for (int i = 0; i < 1200 && Nearest() > 1.5f; i++) city.Frames(1);
            city.Frames(2);
            Assert.False(Available(node));
            Assert.True(Available(BakedRoadTests.LaneAt(entityManager, new float3(110, 0, 8))));

            // It drives on at green, and the node is free again.
            for (int i = 0; i < 1800 && Nearest() < 10; i++) city.Frames(1);
            city.Frames(2);
            Assert.True(Available(node));

            // Once a car stands on a node that cars spawn from (leaving the crossroad), the spawner, asked for more cars, leaves that
            // node's lanes out, though the second spawn spot on them (30 m on) is clear of cars.
            Unity.Entities.Entity Taken() => BakedRoadTests.All<TrafficNodeComponent>(entityManager).FirstOrDefault(n => !Available(n) && entityManager.GetComponentData<TrafficNodeComponent>(n).LightEntity == Unity.Entities.Entity.Null);
            for (int i = 0; i < 600 && Taken() == Unity.Entities.Entity.Null; i++) city.Frames(1);
            var taken = Taken();
            Assert.NotEqual(Unity.Entities.Entity.Null, taken);
            var before = BakedRoadTests.All<TrafficTag>(entityManager);
            CityWorld.Add<TrafficSpawnerSettingsAuthoring>("Traffic Spawner Settings").ChangeDensity(20, false, null, 0);
            var added = BakedRoadTests.All<TrafficTag>(entityManager).Except(before).ToArray();
            Assert.Equal(18, added.Length);
            Assert.DoesNotContain(added, c => entityManager.GetComponentData<TrafficDestinationComponent>(c).CurrentNode == taken);
        }
    }
}
