/*
 * Drives the two-road public scene frame by frame and checks how a traffic area's enter queue
 * admits cars. Cars are let in strictly in the order they joined, a car reaching an enter node out
 * of turn idles unless the area's skip allowance lets it through, and the exit wait tags decide
 * whether WaitForExitArea is set. Every test gets its world from PublicTransportTests.Run and
 * finds the one TrafficAreaComponent entity with All. It then edits buffers and components
 * directly between single 1/60 s frames, so each step's effect can be asserted on its own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.TrafficArea;
using Unity.Entities;
using Xunit;
using static DotsCity.Tests.TrafficPublic.PublicTransportTests;

namespace DotsCity.Tests.TrafficPublic
{
    public class AreaQueueTests
    {
        /// <summary>
        /// Snapshot of the area's enter queue in buffer order, copied into a managed array so it
        /// can be compared after later frames have changed the buffer.
        /// </summary>
        private static Entity[] Queue(EntityManager manager, Entity area) => manager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).AsNativeArray().ToArray().Select(e => e.TrafficEntity).ToArray();

        /// <summary>
        /// The component is a struct, so it is read, changed and written back, which leaves the
        /// area's other fields as they were. The tests pass 0 to forbid skipping and 1 to allow one
        /// skip.
        /// </summary>
        private static void SkipOrder(EntityManager manager, Entity area, int count)
        {
            var trafficArea = manager.GetComponentData<TrafficAreaComponent>(area);
            trafficArea.MaxSkipOrderCount = count;
            manager.SetComponentData(area, trafficArea);
        }

        [Fact]
        public void CarsDrivingIntoTheCrossroadQueueForItsAreaAndAreLetInInTheirOrder()
        {
            // Extra options are passed straight to the Player after the fixed scene options, and
            // no first lines are added to the roads file.
            using var player = PublicTransportTests.Run(1, new StringWriter(), "", "--traffic", "6");
            var manager = player.World.EntityManager;
            var area = All<TrafficAreaComponent>(player.World).Single();
            // With no skipping allowed, the queue can only release cars in the order they joined.
            SkipOrder(manager, area, 0);
            var joined = new List<Entity>();
            var left = new List<Entity>();
            var last = new Entity[0];

            // Runs up to 3000 frames (50 s at 1/60 s) or until three cars have left. Each frame is
            // diffed against the last: with last [A,B] and queue [B,C], C is added to joined and A
            // to left.
            for (int i = 0; i < 3000 && left.Count < 3; i++)
            {
                player.Run(1, 1f / 60f);
                var queue = Queue(manager, area);
                joined.AddRange(queue.Except(last));
                left.AddRange(last.Except(queue));
                last = queue;
            }

            Assert.True(left.Count >= 3);
            // The first left.Count cars to join must be exactly the cars that left, in the same
            // order.
            Assert.Equal(joined.Take(left.Count), left);
            // Every car that left the queue was admitted, so the area's active count equals the
            // number that left.
            Assert.Equal(left.Count, manager.GetComponentData<TrafficAreaComponent>(area).ActiveCurrentCarCount);
        }

        [Fact]
        public void ACarAtAnEnterNodeOutOfTurnWaitsForTheFirstUnlessTheAreaLetsItSkipTheOrder()
        {
            using var player = PublicTransportTests.Run(10, new StringWriter());
            var manager = player.World.EntityManager;
            var area = All<TrafficAreaComponent>(player.World).Single();
            // All three cars are made to reach this same first enter node.
            var enter = manager.GetBuffer<TrafficAreaEnterNodeElement>(area)[0].NodeEntity;
            // Any three cars will do, because Reach sets their current node directly instead of
            // driving them there.
            var cars = All<TrafficTag>(player.World).Take(3).ToArray();
            SkipOrder(manager, area, 0);

            // What the switch to the next path and TrafficTargetUtils.ProcessAchievedTarget do for a car reaching the node.
            void Reach(Entity car)
            {
                // Sets the car's current node, records the car on the node's entry component and
                // enables the tag, so the area handles this arrival on the frame that follows.
                var destination = manager.GetComponentData<TrafficDestinationComponent>(car);
                destination.CurrentNode = enter;
                manager.SetComponentData(car, destination);
                manager.SetComponentData(enter, new TrafficAreaEntryNodeComponent { TrafficEntity = car });
                manager.SetComponentEnabled<TrafficAreaProcessEnteredNodeTag>(enter, true);
                player.Run(1, 1f / 60f);
            }

            // The queue order is written directly as cars[0], cars[1], cars[2], so cars[0] is
            // first in turn.
            foreach (var car in cars)
            {
                manager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).Add(new TrafficAreaEnterCarQueueElement { TrafficEntity = car });
            }

            // cars[1] arrives while cars[0] is still ahead of it, so it stays queued and is idled.
            Reach(cars[1]);
            Assert.Equal(cars, Queue(manager, area));
            Assert.True(manager.IsComponentEnabled<TrafficIdleTag>(cars[1]));

            // The head car arrives. After this frame and one more, only cars[2] is left in the
            // queue, and cars[1] no longer has the IdleNode flag.
            Reach(cars[0]);
            player.Run(1, 1f / 60f);
            Assert.Equal(new[] { cars[2] }, Queue(manager, area));
            Assert.Equal(0, (int)(manager.GetComponentData<TrafficStateComponent>(cars[1]).TrafficIdleState & TrafficIdleState.IdleNode));

            // One skip is allowed and cars[0] is put back at the head, so cars[2] arrives out of
            // turn.
            SkipOrder(manager, area, 1);
            manager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).Insert(0, new TrafficAreaEnterCarQueueElement { TrafficEntity = cars[0] });
            Reach(cars[2]);
            // cars[2] is let in ahead of cars[0]. That uses the single skip, and the active count
            // reaches 3 with cars[0], cars[1] and cars[2] all admitted.
            Assert.Equal(new[] { cars[0] }, Queue(manager, area));
            Assert.Equal(1, manager.GetComponentData<TrafficAreaComponent>(area).SkippedOrderCount);
            Assert.Equal(3, manager.GetComponentData<TrafficAreaComponent>(area).ActiveCurrentCarCount);
        }

        [Fact]
        public void ACarWaitingToLeaveAnAreaIdlesUnlessItIsMovingToTheExit()
        {
            using var player = PublicTransportTests.Run(10, new StringWriter());
            var manager = player.World.EntityManager;
            // A car that isn't idle yet, so any idle state seen later comes from the exit wait.
            var car = All<TrafficTag>(player.World).First(c => !manager.IsComponentEnabled<TrafficIdleTag>(c));
            // With both tags present, a car waiting to exit while still moving to the exit must
            // not get WaitForExitArea.
            manager.AddComponent<TrafficWaitForExitTag>(car);
            manager.AddComponent<TrafficMovingToExitTag>(car);

            player.Run(1, 1f / 60f);
            Assert.Equal(0, (int)(manager.GetComponentData<TrafficStateComponent>(car).TrafficIdleState & TrafficIdleState.WaitForExitArea));

            // The wait tag stays and the moving tag is disabled, which makes the car idle with
            // WaitForExitArea set.
            manager.SetComponentEnabled<TrafficMovingToExitTag>(car, false);
            player.Run(1, 1f / 60f);
            Assert.True(manager.IsComponentEnabled<TrafficIdleTag>(car));
            Assert.NotEqual(0, (int)(manager.GetComponentData<TrafficStateComponent>(car).TrafficIdleState & TrafficIdleState.WaitForExitArea));
        }
    }
}
