using System.Linq;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class BakedRoadOverlapTests
    {
        [Fact]
        public void ALaneNodeIsUnavailableWhileACarStandsOnIt()
        {
            using var city = BakedRoadTests.BakedCross(2);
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
        }
    }
}
