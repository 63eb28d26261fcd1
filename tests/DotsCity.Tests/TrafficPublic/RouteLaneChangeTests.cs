/*
 * Checks that a bus on two-lane roads changes lane where its baked route says and then drives on
 * in the new lane. A first line is added to the roads file before the two roads. The bus that
 * starts at route node 0 is stepped one frame at a time until it reaches node 2, and the test
 * records where it was when its route index first became 1.
 */
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.TrafficPublic
{
    public class RouteLaneChangeTests
    {
        [Fact]
        public void ABusChangesLaneFromAndToThePointsItsBakedRouteSaysAndDrivesTheNewLaneOn()
        {
            // This first line comes before the two road lines of the roads file.
            using var player = PublicTransportTests.Run(5, new StringWriter(), "lanes 2\n");
            var manager = player.World.EntityManager;
            var vehicles = manager.CreateEntityQuery(ComponentType.ReadOnly<TrafficFixedRouteLinkComponent>()).ToEntityArray(Allocator.Temp).ToArray();
            // The one bus that is still at route index 0 after five frames.
            var bus = vehicles.Single(v => manager.GetComponentData<TrafficPublicRouteSettings>(manager.GetComponentData<TrafficFixedRouteLinkComponent>(v).RouteEntity).TrafficPublicType == TrafficPublicType.Bus
                && manager.GetComponentData<TrafficFixedRouteComponent>(v).RouteNodeIndex == 0);
            var route = manager.GetBuffer<FixedRouteNodeElement>(manager.GetComponentData<TrafficFixedRouteLinkComponent>(bus).RouteEntity).AsNativeArray().ToArray();

            // The route's first lane: its start, then the lane change from a point along it (the same lane), then the lane beside it.
            Assert.True(route[1].IsChangeLaneNode);
            Assert.Equal(route[0].PathKey, route[1].PathKey);
            Assert.NotEqual(route[1].PathKey, route[2].PathKey);

            // The default value marks that no position has been recorded yet.
            float3 changedAt = default;

            // Up to 600 frames (10 s), stopping once the bus's route index reaches 2.
            for (int i = 0; i < 600 && manager.GetComponentData<TrafficFixedRouteComponent>(bus).RouteNodeIndex < 2; i++)
            {
                player.Run(1, 1f / 60f);

                if (manager.GetComponentData<TrafficFixedRouteComponent>(bus).RouteNodeIndex == 1 && changedAt.Equals(default(float3)))
                {
                    changedAt = manager.GetComponentData<LocalTransform>(bus).Position;
                }
            }

            // The bus was within 1.5 units of the change point when its index turned to 1, and it
            // is now within 1.5 units of node 2.
            Assert.True(math.distance(changedAt, route[1].Position) < 1.5f);
            Assert.True(math.distance(manager.GetComponentData<LocalTransform>(bus).Position, route[2].Position) < 1.5f);
            Assert.Equal(2, manager.GetComponentData<TrafficFixedRouteComponent>(bus).RouteNodeIndex);
            // The bus's current path is now the path key of the new lane.
            Assert.Equal(route[2].PathKey, manager.GetComponentData<TrafficPathComponent>(bus).CurrentGlobalPathIndex);
        }
    }
}
