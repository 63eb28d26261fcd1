// Stand-in for the Unity player: the --roads run, feeding the road file to the scene's generator
// and printing the network once the frames are over.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Hybrid.Baker.Road;
using Rentanix.DotsCity.RuntimeRoad;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Entities;
using Unity.Rendering;
using Unity.Scenes;
using UnityEngine;

namespace DotsCity.Player
{
    public sealed class RoadSceneRun
    {
        private readonly TextWriter output;
        private readonly World world;
        private readonly bool saveRoads;
        private readonly RuntimeRoadManagerCustom manager;
        private readonly List<RuntimeSegmentCustom> segments;
        private RuntimeSegmentCustom litCrossroad;

        public RoadSceneRun(TextWriter output, World world, string file, bool saveRoads)
        {
            this.output = output;
            this.world = world;
            this.saveRoads = saveRoads;

            using var reader = File.OpenText(file);
            var marks = new List<(Rentanix.Gameplay.Road.TrafficNodeType, Vector3)>();
            var paths = RoadScene.Read(reader, out var laneCount, marks);
            var (generator, roadManager) = RoadScene.Build(g => RoadScene.SetField(g, "laneCount", laneCount));
            manager = roadManager;
            segments = RoadScene.CreateRoads(generator, paths, marks);
            AddLightService(output);
            output.WriteLine($"[frame {Time.frameCount}] {paths.Count} raw roads from {file} generated into {segments.Count} segments");
        }

        /// <summary>The traffic lights' MonoBehaviour bridge, printing the state changes it hears.</summary>
        public static void AddLightService(TextWriter output)
        {
            var lights = new GameObject("Traffic Light Service").AddComponent<TrafficLightHybridService>();
            lights.OnStateChanged += (id, state) => output.WriteLine($"[frame {Time.frameCount}] light {id} -> {state}");
        }

        /// <summary>
        /// Once the first lit crossroad has its light handlers, a sub-scene with a traffic light of
        /// one frame for each of them is loaded at the crossroad.
        /// </summary>
        public void Frame()
        {
            if (litCrossroad != null)
            {
                return;
            }

            litCrossroad = segments.FirstOrDefault(s => manager.GetLightEntities(s).Count > 0);
            if (litCrossroad == null)
            {
                return;
            }

            var handlers = manager.GetLightEntities(litCrossroad);
            // Unity bakes a sub-scene's objects in the editor and streams in the result, but here
            // the objects are made at run time under an inactive sub-scene, which is only
            // activated once all its lights are in place.
            var subScene = new GameObject("Traffic Light SubScene");
            subScene.SetActive(false);
            var content = subScene.AddComponent<SubScene>().Content;

            for (int i = 0; i < handlers.Count; i++)
            {
                var light = new GameObject($"Traffic Light {i}").AddComponent<TrafficLightObject>();
                light.transform.SetParent(content, false);
                light.transform.position = litCrossroad.Position + new Vector3(i * 4, 0, 0);
                light.LightHandlerID = world.EntityManager.GetComponentData<LightHandlerID>(handlers[i]).Value;
                var frame = TrafficLightConverterUtils.CreateFrame(light, 0);
                frame.Red = Lamp(frame, "Red");
                frame.Yellow = Lamp(frame, "Yellow");
                frame.Green = Lamp(frame, "Green");
            }

            subScene.SetActive(true);
            output.WriteLine($"[frame {Time.frameCount}] traffic lights of crossroad {litCrossroad.CrossroadID} loaded");
        }

        internal static GameObject Lamp(TrafficLightFrame frame, string name)
        {
            var lamp = new GameObject(name);
            lamp.transform.SetParent(frame.transform, false);
            return lamp;
        }

        /// <summary>Each light handler's state and each traffic-light frame's lit lamps.</summary>
        public void PrintLights() => PrintLights(output, world);

        public static void PrintLights(TextWriter output, World world)
        {
            var entityManager = world.EntityManager;

            foreach (var handler in entityManager.CreateEntityQuery(typeof(LightHandlerComponent), typeof(LightHandlerID)).ToEntityArray(Unity.Collections.Allocator.Temp))
            {
                output.WriteLine($"  light {entityManager.GetComponentData<LightHandlerID>(handler).Value}: {entityManager.GetComponentData<LightHandlerComponent>(handler).State}");
            }

            foreach (var frame in entityManager.CreateEntityQuery(typeof(LightFrameData), typeof(LightHandlerID)).ToEntityArray(Unity.Collections.Allocator.Temp))
            {
                var data = entityManager.GetComponentData<LightFrameData>(frame);
                var lit = new[] { ("red", data.RedEntity), ("yellow", data.YellowEntity), ("green", data.GreenEntity) }
                    .Where(lamp => lamp.Item2 != Entity.Null && entityManager.IsComponentEnabled<MaterialMeshInfo>(lamp.Item2))
                    .Select(lamp => lamp.Item1);
                output.WriteLine($"  frame of light {entityManager.GetComponentData<LightHandlerID>(frame).Value} at {data.IndexPosition}: {string.Join("+", lit.DefaultIfEmpty("dark"))}");
            }
        }

        public void Finish()
        {
            RoadScene.Print(output, manager, world);

            if (saveRoads)
            {
                var asset = RoadScene.SaveAndReload(manager);
                PlayerLoopHost.RunFrame(Time.deltaTime);
                output.WriteLine($"Saved as a road network asset ({asset.PackedSegments.Count} packed segments) and loaded back:");
                RoadScene.Print(output, manager, world);
            }
        }
    }
}
