/*
 * Puts a light trigger on one entry node of a baked crossroad and checks what it does. The trigger
 * holds its own light red and the crossroad's other light green. A car heading for that lane
 * within the trigger distance swaps the two lights, and once the car moves on they swap back. Each
 * frame the test reads the lane's LightTriggerBinding, which names the car the trigger is bound
 * to, or Entity.Null when there is none.
 */
using System.Linq;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class LightTriggerTests
    {
        [Fact]
        public void ACarApproachingATriggerLaneTurnsItsLightGreenUntilItHasPassed()
        {
            // The crossroad's west node: a car coming from the west switches its light.
            using var city = BakedRoadTests.BakedCross(2, scene =>
            {
                // Single throws unless exactly one node with a light handler lies within 1 cm of
                // that point.
                var node = scene.Content.GetComponentsInChildren<TrafficNode>(true).Single(n => n.LightHandler != null && math.distance(n.transform.position, new float3(2.9355f, 0, 10)) < 0.01f);
                var trigger = node.gameObject.AddComponent<TrafficNodeLightTriggerAuthoring>();
                trigger.SourceLight = node.LightHandler;
                // The targets are every other handler on the same crossroad, so the trigger flips
                // exactly those.
                trigger.TargetLights = node.TrafficLightCrossroad.LightHandlers.Where(h => h != node.LightHandler).ToArray();
                trigger.TriggerDistance = 20;
            });
            var entityManager = city.EntityManager;
            // The lane entity is found 2 m south of the node's position, at z = 8 instead of z =
            // 10.
            var lane = BakedRoadTests.LaneAt(entityManager, new float3(2.9355f, 0, 8));
            var source = entityManager.GetComponentData<TrafficNodeComponent>(lane).LightEntity;
            // Single proves there is exactly one handler besides the trigger's own.
            var target = BakedRoadTests.All<LightHandlerComponent>(entityManager).Single(h => h != source);
            LightState State(Entity light) => entityManager.GetComponentData<LightHandlerComponent>(light).State;
            Entity Bound() => entityManager.GetComponentData<LightTriggerBinding>(lane).TriggerEntity;

            // Held: the trigger's light red, the other green, whatever their phases say.
            city.Frames(60);
            Assert.Equal((LightState.Red, LightState.Green), (State(source), State(target)));
            Assert.False(entityManager.IsComponentEnabled<LightTriggerEnabledTag>(lane));

            // The eastbound car comes within 20 m of the lane node.
            for (int i = 0; i < 1200 && Bound() == Entity.Null; i++) city.Frames(1);
            var car = Bound();
            Assert.Equal(lane, entityManager.GetComponentData<TrafficDestinationComponent>(car).DestinationNode);
            Assert.True(math.distance(entityManager.GetComponentData<LocalTransform>(car).Position, new float3(2.9355f, 0, 8)) <= 20);
            Assert.Equal((LightState.Green, LightState.Red), (State(source), State(target)));
            Assert.True(entityManager.IsComponentEnabled<LightTriggerEnabledTag>(lane));

            // Past the node, the lights go back.
            for (int i = 0; i < 1200 && Bound() != Entity.Null; i++) city.Frames(1);
            Assert.NotEqual(lane, entityManager.GetComponentData<TrafficDestinationComponent>(car).DestinationNode);
            Assert.Equal((LightState.Red, LightState.Green), (State(source), State(target)));
            // Passed stays set on the lane after the car has gone.
            Assert.True(entityManager.GetComponentData<LightTrigger>(lane).Passed);
        }
    }
}
