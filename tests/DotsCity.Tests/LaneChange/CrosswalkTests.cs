/*
 * Checks that, at a crosswalk without lights, a pedestrian waits for an approaching car and
 * crosses once it has passed. BakedCross bakes the crossroad with one car and pedestrians. Its
 * setup strips every light handler, light object and node light reference, and adds a crosswalk
 * config. The test waits for the car to drive fast towards a crosswalk node on its current path.
 * It then places a pedestrian on that node, in the waiting state, with the paired crosswalk node
 * as its target. The pedestrian must hold still for the first frames and be crossing after 120
 * more.
 */
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Hybrid.Baker.Road;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Road.BakedRoadTests;

namespace DotsCity.Tests.LaneChange
{
    public class CrosswalkTests
    {
        [Fact]
        public void AtAnUnlitCrosswalkAPedestrianYieldsToAnApproachingCarAndCrossesWhenClear()
        {
            // The baked crossroad is authored without lights.
            using var city = BakedCross(1, s =>
            {
                // Light handlers are destroyed and their lists cleared, and the nodes' light
                // references are nulled as well, so no crosswalk node bakes with a light entity.
                foreach (var crossroad in s.Content.GetComponentsInChildren<TrafficLightCrossroad>(true))
                {
                    crossroad.LightHandlers.ForEach(h => Object.Destroy(h.gameObject));
                    crossroad.LightHandlers.Clear();
                }

                foreach (var light in s.Content.GetComponentsInChildren<TrafficLightObject>(true)) Object.Destroy(light.gameObject);
                foreach (var node in s.Content.GetComponentsInChildren<TrafficNode>(true)) node.LightHandler = null;
                foreach (var node in s.Content.GetComponentsInChildren<PedestrianNode>(true)) node.LightHandler = null;
                var config = new GameObject("Crosswalk Config").AddComponent<PedestrianCrosswalkConfigAuthoring>();
                config.transform.SetParent(s.Content, false);
                // Sets the crosswalk config's private brakingRate field to 3.
                RoadScene.SetField(config, "brakingRate", 3f);
            }, pedestrians: true);
            var manager = city.EntityManager;
            var car = All<TrafficTag>(manager).Single();
            var crosswalks = All<NodeCrosswalkRelatedPathElement>(manager);
            T Get<T>(Entity e) where T : unmanaged, IComponentData => manager.GetComponentData<T>(e);

            // Wait for the car to drive fast through the crossroad towards a crosswalk end.
            Entity source = Entity.Null;

            // Each frame looks for a crosswalk node that lists the car's current path, while the
            // car's speed is over 8. The node must also be nearer than twice the speed value and
            // more than 2 units ahead along the car's forward direction. For example, at speed 10
            // the node must be within 20 of the car.
            for (int i = 0; i < 3000 && source == Entity.Null; i++)
            {
                city.Frames(1);
                var position = Get<LocalTransform>(car).Position;
                var speed = Get<SpeedComponent>(car).Value;
                var path = Get<TrafficPathComponent>(car).CurrentGlobalPathIndex;
                source = crosswalks.FirstOrDefault(n => speed > 8 && manager.GetBuffer<NodeCrosswalkRelatedPathElement>(n).AsNativeArray().ToArray().Any(p => p.PathIndex == path)
                    && math.distance(Get<LocalTransform>(n).Position, position) < 2 * speed && math.dot(Get<LocalTransform>(n).Position - position, Get<LocalTransform>(car).Forward()) > 2);
            }

            Assert.NotEqual(Entity.Null, source);
            var lightSettings = Get<NodeLightSettingsComponent>(source);
            // An unlit crosswalk has no light entity, which confirms the lights were stripped
            // before baking.
            Assert.Equal(Entity.Null, lightSettings.LightEntity);
            // The target is the other crosswalk node that IsCrosswalk pairs with the source.
            var target = crosswalks.First(n => n != source && lightSettings.IsCrosswalk(Get<NodeLightSettingsComponent>(n)));
            var from = Get<LocalTransform>(source).Position;
            var to = Get<LocalTransform>(target).Position;

            // As ProcessDefaultNodeSystem sends a pedestrian over an unlit crosswalk.
            var prefab = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            var pedestrian = manager.Instantiate(prefab);
            manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(from, quaternion.identity));
            manager.SetComponentData(pedestrian, new DestinationComponent { PreviuosDestinationNode = source, DestinationNode = target, PreviousDestination = from, Value = to });
            // The pedestrian starts in WaitForGreenLight on the source node, as if sent to this
            // crosswalk.
            manager.SetComponentData(pedestrian, new NextStateComponent(ActionState.WaitForGreenLight));

            city.Frames(3);
            // Three frames later it must still be idle at the crosswalk and unmoved, meaning it is
            // yielding to the approaching car.
            Assert.True(manager.IsComponentEnabled<CrosswalkIdleTag>(pedestrian));
            Assert.Equal(ActionState.WaitForGreenLight, Get<StateComponent>(pedestrian).ActionState);
            Assert.Equal(from, Get<LocalTransform>(pedestrian).Position);

            city.Frames(120);
            Assert.Equal(ActionState.CrossingTheRoad, Get<StateComponent>(pedestrian).ActionState);
            // After 120 frames it must be crossing and at least 0.5 nearer the target than where
            // it started.
            Assert.True(math.distance(Get<LocalTransform>(pedestrian).Position, to) < math.distance(from, to) - 0.5f);
        }
    }
}
