/*
 * Drives crossroad light handlers and the traffic light frames that show them. LitCity builds a
 * city with generated roads, reads the handlers of the first crossroad, and then loads a sub-scene
 * whose traffic light frames refer to that handler by ID. A frame's lamps count as lit when their
 * MaterialMeshInfo is enabled. The tests cover the timed phase cycle, lamp patterns for each
 * forced state, a damaged frame that keeps its lamps, and forcing, releasing and change events
 * through the hybrid service.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Hybrid.Baker.Road;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.Simulation.Level.Props;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Rendering;
using Unity.Scenes;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Road
{
    public class TrafficLightTests
    {
        private sealed class LitCity : System.IDisposable
        {
            public readonly CityWorld City = new CityWorld();
            public readonly RuntimeRoadManagerCustom Manager;
            public readonly IReadOnlyList<Entity> Lights;
            public readonly int Id;

            public readonly TrafficLightHybridService Service;

            /// <summary>A city with a lit crossroad and a traffic light of these frames showing its first light.</summary>
            public LitCity(params bool[] framesWithYellow)
            {
                // The service and bootstrap objects are created before the roads are generated.
                Service = CityWorld.Add<TrafficLightHybridService>("Traffic Lights");
                CityWorld.Add<SceneBootstrapBase>("Bootstrap");
                var (generator, manager) = RoadScene.Build();
                Manager = manager;
                var crossroad = generator.CreateRoads(RoadGenerationTests.City()).First(s => s.NodeCount == 4);
                // Two frames let the manager create the light entities before they are read.
                City.Frames(2);
                Lights = manager.GetLightEntities(crossroad);
                Id = City.EntityManager.GetComponentData<LightHandlerID>(Lights[0]).Value;

                // The sub-scene is built after the handlers exist, so its light can carry the
                // first handler's ID.
                CityWorld.Add<SubScene>("EntitySubScene", subScene =>
                {
                    var light = new GameObject("Traffic Light").AddComponent<TrafficLightObject>();
                    light.transform.SetParent(subScene.Content, false);
                    light.LightHandlerID = Id;

                    foreach (var yellow in framesWithYellow)
                    {
                        // The frame is placed at x equal to the child count after it is added (1,
                        // 2, 3...), which is the number Frame() later matches against
                        // IndexPosition.x.
                        var frame = TrafficLightConverterUtils.CreateFrame(light, light.transform.childCount);
                        frame.transform.localPosition = new Vector3(light.transform.childCount, 0, 0);
                        frame.Red = Lamp(frame, "Red");
                        // false leaves the frame without a yellow lamp.
                        frame.Yellow = yellow ? Lamp(frame, "Yellow") : null;
                        frame.Green = Lamp(frame, "Green");
                    }
                });
            }

            private static GameObject Lamp(TrafficLightFrame frame, string name)
            {
                var lamp = new GameObject(name);
                lamp.transform.SetParent(frame.transform, false);
                return lamp;
            }

            public LightState State(int light) => City.EntityManager.GetComponentData<LightHandlerComponent>(Lights[light]).State;

            public Entity Frame(int number)
            {
                var manager = City.EntityManager;
                // Single throws unless exactly one frame has that index.
                return manager.CreateEntityQuery(typeof(LightFrameData)).ToEntityArray(Unity.Collections.Allocator.Temp)
                    .Single(e => manager.GetComponentData<LightFrameData>(e).IndexPosition.x == number);
            }

            /// <summary>The lamps of a frame that are lit, as a person sees them.</summary>
            public string Lit(int number)
            {
                var manager = City.EntityManager;
                var data = manager.GetComponentData<LightFrameData>(Frame(number));
                var lit = new List<string>();
                if (manager.IsComponentEnabled<MaterialMeshInfo>(data.RedEntity)) lit.Add("red");
                // The yellow lamp is checked only when the frame has one.
                if (data.YellowEntity != Entity.Null && manager.IsComponentEnabled<MaterialMeshInfo>(data.YellowEntity)) lit.Add("yellow");
                if (manager.IsComponentEnabled<MaterialMeshInfo>(data.GreenEntity)) lit.Add("green");
                return string.Join("+", lit);
            }

            public void Dispose() => City.Dispose();
        }

        [Fact]
        public void EachCrossroadsLightsCycleThroughTheirPhasesWithTheirDurations()
        {
            using var lit = new LitCity();
            var seen = new List<(float time, LightState first, LightState second)>();

            // 100 frames of 0.5 s cover 50 s, almost two full 26 s cycles.
            for (int i = 0; i < 100; i++)
            {
                lit.City.Frames(1, 0.5f);
                seen.Add((Time.time, lit.State(0), lit.State(1)));
            }

            (LightState, LightState) At(float time)
            {
                // Takes the latest sample at or before the given time.
                var sample = seen.Last(s => s.time <= time);
                return (sample.first, sample.second);
            }

            Assert.Equal((LightState.Go, LightState.Stop), At(5));
            Assert.Equal((LightState.Attention, LightState.Stop), At(11.5f));
            Assert.Equal((LightState.Stop, LightState.Go), At(15));
            Assert.Equal((LightState.Stop, LightState.Attention), At(24.5f));
            // At 28 s the pair repeats what it showed at 2 s (28 - 26), still inside the first Go
            // phase.
            Assert.Equal((LightState.Go, LightState.Stop), At(28));
        }

        [Fact]
        public void FrameLampsFollowTheirHandlerAndADamagedFrameStaysAsItIs()
        {
            using var lit = new LitCity(true, false, true);
            var manager = lit.City.EntityManager;
            var service = lit.Service;
            lit.City.Frames(2);

            // All three frames start green, matching the first handler's opening Go phase.
            Assert.Equal(("green", "green", "green"), (lit.Lit(1), lit.Lit(2), lit.Lit(3)));
            // From here frame 3 is damaged and its lamps must no longer change.
            manager.AddComponent<PropsDamagedTag>(lit.Frame(3));

            var shown = new List<(string, string)>();
            foreach (var state in new[] { LightState.Prepare, LightState.Stop, LightState.Attention, LightState.Go })
            {
                service.SetForceState(lit.Id, state);
                // Two frames give the forced state time to reach the lamp entities.
                lit.City.Frames(2);
                shown.Add((lit.Lit(1), lit.Lit(2)));
            }

            // Prepare, Stop, Attention, Go; a frame without a yellow lamp shows red but for Go.
            Assert.Equal(new[] { ("red+yellow", "red"), ("red", "red"), ("yellow", "red"), ("green", "green") }, shown);
            Assert.Equal("green", lit.Lit(3));
        }

        [Fact]
        public void AFrameWithoutAYellowLampTurnsItsRedOffWhenItsLightGoesFromNoneToGo()
        {
            using var lit = new LitCity(false);
            lit.City.Frames(2);

            lit.Service.SetForceState(lit.Id, LightState.None);
            lit.City.Frames(2);
            Assert.Equal("red", lit.Lit(1));

            lit.Service.SetForceState(lit.Id, LightState.Go);
            lit.City.Frames(2);
            Assert.Equal("green", lit.Lit(1));
        }

        [Fact]
        public void MonoBehaviourCodeForcesALightByIdReleasesItAndHearsEveryChange()
        {
            using var lit = new LitCity();
            var service = lit.Service;
            var heard = new List<(int, LightState)>();
            service.OnStateChanged += (id, state) => heard.Add((id, state));
            (int, LightState) LastHeard(int id) => heard.Last(h => h.Item1 == id);
            lit.City.Frames(2);

            Assert.True(service.SetForceState(lit.Id, LightState.Stop));
            // 60 frames of 0.25 s is 15 s, enough to pass where the free cycle would have left
            // Stop.
            lit.City.Frames(60, 0.25f);
            Assert.Equal(LightState.Stop, lit.State(0));
            Assert.Equal((lit.Id, LightState.Stop), LastHeard(lit.Id));
            // An unknown handler ID is refused with false.
            Assert.False(service.SetForceState(999, LightState.Stop));

            Assert.True(service.RemoveForceState(lit.Id));
            lit.City.Frames(2);
            // Once released, the handler follows its cycle again and shows Go.
            Assert.Equal(LightState.Go, lit.State(0));
            Assert.Equal((lit.Id, LightState.Go), LastHeard(lit.Id));
            // A second release finds nothing forced and returns false.
            Assert.False(service.RemoveForceState(lit.Id));

            // A further 11.25 s (45 frames of 0.25 s) brings the cycle to Attention.
            lit.City.Frames(45, 0.25f);
            Assert.Equal((lit.Id, LightState.Attention), LastHeard(lit.Id));
            // The crossroad's other handler, ID + 1, is heard as well.
            Assert.Contains((lit.Id + 1, LightState.Go), heard);
        }
    }
}
