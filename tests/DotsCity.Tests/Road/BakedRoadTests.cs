using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace DotsCity.Tests.Road
{
    public class BakedRoadTests
    {
        private readonly ITestOutputHelper log;
        public BakedRoadTests(ITestOutputHelper log) { this.log = log; }

        [Fact]
        public void Debug()
        {
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", s => { BakedRoadScene.BuildSubScene(s.Content, RoadGenerationTests.Roads(new[] { new Vector3(-90, 0, 10), new Vector3(110, 0, 10) }, new[] { new Vector3(10, 0, -90), new Vector3(10, 0, 110) }));
                foreach (var n in s.Content.GetComponentsInChildren<Rentanix.Gameplay.Road.TrafficNode>(true)) log.WriteLine($"TN {n.name} {n.transform.parent.name} {n.transform.position} R {n.CrosswalkNodeRight?.name} {n.CrosswalkNodeRight?.ConnectedTrafficNode?.name} {n.CrosswalkNodeRight?.GetCrosswalk()?.name} L {n.CrosswalkNodeLeft?.name} merge {n.MergeNode?.transform.parent.name} {n.CrosswalkIndex}");
            });
            city.Frames(2);
            var em = city.EntityManager;
            foreach (var e in em.CreateEntityQuery(typeof(NodeLightSettingsComponent)).ToEntityArray(Allocator.Temp))
            {
                var l = em.GetComponentData<NodeLightSettingsComponent>(e);
                var s = em.GetComponentData<NodeSettingsComponent>(e);
                log.WriteLine($"{e.Index} {em.GetComponentData<Unity.Transforms.LocalTransform>(e).Position} {s.NodeType} cw {l.HasCrosswalk} {l.CrosswalkIndex} light {l.LightEntity.Index} links {em.GetBuffer<NodeConnectionDataElement>(e).Length}");
            }
        }
    }
}
