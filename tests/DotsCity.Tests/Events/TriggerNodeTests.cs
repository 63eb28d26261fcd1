/*
 * Checks that pedestrian trigger nodes raise their event and keep their trigger type only under an
 * activated config. The first test builds a city whose TriggerNodeService holds an activated
 * config and runs three frames so the roads bake and pedestrians spawn. It then retypes every
 * baked node as TriggerSingle, runs 900 frames and checks every recorded event. The second test
 * bakes three subscenes, each holding one TriggerSingle node: one with no config, one inactive and
 * one active. It then reads back the node types. Config is the shared helper that puts a config
 * under a subscene's content.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Events.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Events
{
    public class TriggerNodeTests
    {
        /// <summary>
        /// Creates a config object, parents it under the subscene content without changing its
        /// local transform, and sets its private isActivated field through RoadScene.SetField.
        /// </summary>
        private static TriggerNodeConfigAuthoring Config(Transform content, bool activated)
        {
            var config = new GameObject("Trigger Node Config").AddComponent<TriggerNodeConfigAuthoring>();
            config.transform.SetParent(content, false);
            RoadScene.SetField(config, "isActivated", activated);
            return config;
        }

        [Fact]
        public void APedestrianEnteringATriggerNodeRaisesItsEvent()
        {
            using var city = new CityWorld();
            TriggerNodeConfigAuthoring config = null;
            // The local config is captured by reference, so the service setup on the next line
            // reads whatever config the subscene setup has assigned by then.
            CityWorld.Add<SubScene>("EntitySubScene", subScene => config = Config(subScene.Content, true));
            var service = CityWorld.Add<TriggerNodeService>("Trigger Node Service", s => RoadScene.SetField(s, "triggerNodeConfig", config));
            var events = new List<(Entity agent, Entity node, TriggerNodeType type)>();
            // Each raised trigger is recorded as an (agent, node, type) tuple for the assertions
            // after the run.
            service.OnTriggerEnter += (agent, node, type) => events.Add((agent, node, type));
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p => p.MinPedestrianCount = 20);
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(RoadGenerationTests.City());
            city.Frames(3);

            var manager = city.EntityManager;
            // The node entities are kept as an array because they serve twice: they are retyped
            // below, and every event's node must be one of them.
            var nodes = manager.CreateEntityQuery(typeof(NodeSettingsComponent)).ToEntityArray(Allocator.Temp).ToArray();
            foreach (var node in nodes)
            {
                var settings = manager.GetComponentData<NodeSettingsComponent>(node);
                // Every node is retyped at runtime after baking, so this test depends only on the
                // runtime handling of TriggerSingle and not on what baking kept.
                settings.NodeType = PedestrianNodeType.TriggerSingle;
                manager.SetComponentData(node, settings);
            }

            // 900 frames give the spawned pedestrians time to walk into some of the retyped nodes.
            city.Frames(900);

            Assert.NotEmpty(events);
            Assert.All(events, e =>
            {
                Assert.Equal(TriggerNodeType.Pedestrian, e.type);
                Assert.Contains(e.node, nodes);
                // Having PedestrianMovementSettings shows the agent that entered is a pedestrian
                // entity.
                Assert.True(manager.HasComponent<PedestrianMovementSettings>(e.agent));
            });
        }

        [Fact]
        public void TriggerNodesKeepTheirTypeAtBakeOnlyWithAnActivatedConfig()
        {
            using var city = new CityWorld();
            // A null activation means the subscene gets no config at all; false and true add an
            // inactive or an active config.
            foreach (var (name, activated) in new[] { ("Without", (bool?)null), ("Inactive", false), ("Active", true) })
            {
                CityWorld.Add<SubScene>(name, subScene =>
                {
                    if (activated.HasValue) Config(subScene.Content, activated.Value);
                    var node = new GameObject(name).AddComponent<PedestrianNode>();
                    node.PedestrianNodeType = PedestrianNodeType.TriggerSingle;
                    node.transform.SetParent(subScene.Content, false);
                });
            }

            // Assert.Equal compares in sequence, so the nodes must come out of the query in
            // subscene order: Without, Inactive, Active. Only the active config keeps
            // TriggerSingle, and the other two fall back to Default.
            var types = city.EntityManager.CreateEntityQuery(typeof(NodeSettingsComponent)).ToComponentDataArray<NodeSettingsComponent>(Allocator.Temp).ToArray().Select(n => n.NodeType);
            Assert.Equal(new[] { PedestrianNodeType.Default, PedestrianNodeType.Default, PedestrianNodeType.TriggerSingle }, types);
        }
    }
}
