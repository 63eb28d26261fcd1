/*
 * Runs the public scene for 300 frames, records the train's position and runs 300 more. It then
 * checks that the train moved over 20 units, that its rigidbody stayed with it, and that each
 * wagon sits in line behind the car ahead within 0.05.
 */
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Train;
using Unity.Collections;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Train
{
    public class TrainFollowTests
    {
        [Fact]
        public void ARunningTrainKeepsItsBodyAndItsWagonsInLineBehindIt()
        {
            using var player = TrafficPublic.PublicTransportTests.Run(300, new StringWriter());
            var manager = player.World.EntityManager;
            var train = manager.CreateEntityQuery(typeof(TrainParentTag)).ToEntityArray(Allocator.Temp).Single();
            var start = manager.GetComponentData<LocalTransform>(train).Position;
            player.Run(300, 1f / 60f);

            var ahead = manager.GetComponentData<LocalTransform>(train);
            var aheadLength = manager.GetComponentData<BoundsComponent>(train).Extents.z;
            Assert.True(math.distance(start, ahead.Position) > 20);
            Assert.True(math.distance(ahead.Position, manager.GetComponentObject<Rigidbody>(train).transform.position) < 0.5f);

            foreach (var wagon in manager.GetBuffer<TrafficWagonElement>(train).AsNativeArray().ToArray())
            {
                var transform = manager.GetComponentData<LocalTransform>(wagon.Entity);
                // The expected position is the car ahead's position minus its forward direction
                // times (its z extent + 0.5). Only the train's extent is counted, and after it the
                // extent is 0, so wagon origins are 0.5 apart.
                Assert.True(math.distance(ahead.Position - ahead.Forward() * (aheadLength + 0.5f), transform.Position) < 0.05f);
                ahead = transform;
                aheadLength = 0;
            }
        }
    }
}
