// Stand-in for the Unity player: the level part of the scene (general settings, streaming config,
// a street light prop, a pooled VFX prefab, the NavMesh loader and trigger node configs; a
// level sub-scene whose section 1 holds a bench; the NavMesh obstacle pool and the trigger node service) and
// what a person sees of it.
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Events.Authoring;
using Rentanix.DotsCity.Hybrid.Baker.Road;
using Rentanix.DotsCity.NavMesh;
using Rentanix.DotsCity.Simulation.Common.Authoring;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Initialization;
using Rentanix.DotsCity.Simulation.Level.Props;
using Rentanix.DotsCity.Simulation.Level.Props.Authoring;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Rendering;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.AI;

namespace DotsCity.Player
{
    public static class LevelScene
    {
        /// <summary>
        /// The level objects of the city's sub-scene (whose sections are the road's, never streamed with the level):
        /// a light prop at (20, 0, 0), the NavMesh loader config, trigger nodes on baked roads and the trigger node config
        /// (activated), which it returns.
        /// </summary>
        public static TriggerNodeConfigAuthoring BuildSubScene(Transform content)
        {
            // The baked road scene brings the scene's streaming config already.
            var existing = content.GetComponentsInChildren<StreamingLevelConfigAuthoring>(true);
            var streaming = existing.Length > 0 ? existing[0] : Add<StreamingLevelConfigAuthoring>(content, "Streaming Config", Vector3.zero);
            streaming.StreamingIsEnabled = true;
            streaming.DistanceForStreamingIn = 100;
            streaming.DistanceForStreamingOut = 120;

            var light = Prop(content, "Street Light", new Vector3(20, 0, 0));
            RoadScene.SetField(light.GetComponent<PropsAuthoring>(), "hasCustomPropReset", true);
            light.gameObject.AddComponent<LightPropAuthoring>();
            var lightObject = light.gameObject.AddComponent<TrafficLightObject>();
            var frame = TrafficLightConverterUtils.CreateFrame(lightObject, 0);
            frame.Red = RoadSceneRun.Lamp(frame, "Red");
            frame.Yellow = RoadSceneRun.Lamp(frame, "Yellow");
            frame.Green = RoadSceneRun.Lamp(frame, "Green");

            streaming.RoadScene = content.parent.GetComponent<SubScene>();

            Add<VfxAuthoring>(content, "Sparks VFX", Vector3.zero);
            AddNavMeshConfig(content);

            // On baked roads every fourth pedestrian node off the crosswalks is a trigger node.
            var walkways = content.GetComponentsInChildren<PedestrianNode>(true).Where(n => n.PedestrianNodeType == PedestrianNodeType.Default && n.GetCrosswalk() == null).ToArray();
            for (int i = 0; i < walkways.Length; i += 4)
            {
                walkways[i].PedestrianNodeType = PedestrianNodeType.TriggerSingle;
            }

            var triggerNodeConfig = Add<TriggerNodeConfigAuthoring>(content, "Trigger Node Config", Vector3.zero);
            RoadScene.SetField(triggerNodeConfig, "isActivated", true);
            return triggerNodeConfig;
        }

        /// <summary>The level's scene objects: its sub-scene, the NavMesh obstacle pool, the level initializer and the trigger node service, whose events are printed.</summary>
        public static void AddToScene(TriggerNodeConfigAuthoring triggerNodeConfig, TextWriter output)
        {
            AddLevelSubScene();
            var factory = AddNavMeshObstacleFactory();
            CityPlayer.AddInactive<LevelInitializer>("Level Initializer", level => level.NavMeshObstacleFactory = factory);
            var service = CityPlayer.AddInactive<TriggerNodeService>("Trigger Node Service", s => RoadScene.SetField(s, "triggerNodeConfig", triggerNodeConfig));
            service.OnTriggerEnter += (agent, node, type) => output.WriteLine($"[frame {Time.frameCount}] trigger: {type} {agent.Index} entered node {node.Index}");
        }

        /// <summary>How traffic cars load their NavMesh obstacles, and the obstacle entity prefab.</summary>
        public static void AddNavMeshConfig(Transform content) => Add<TrafficNavMeshLoaderConfigAuthoring>(content, "NavMesh Loader Config", Vector3.zero);

        /// <summary>The scene's pool of NavMesh obstacles.</summary>
        public static NavMeshObstacleFactory AddNavMeshObstacleFactory()
        {
            var prefabs = new GameObject("NavMesh Prefabs");
            prefabs.SetActive(false);
            var prefab = new GameObject("NavMesh Obstacle").AddComponent<NavMeshObstacle>();
            prefab.transform.SetParent(prefabs.transform, false);
            return CityPlayer.AddInactive<NavMeshObstacleFactory>("NavMesh Obstacle Factory", factory =>
            {
                RoadScene.SetField(factory, "prefab", prefab);
                RoadScene.SetField(factory, "poolSize", 8);
            });
        }

        /// <summary>The level's own sub-scene, streamed by distance: a bench in its section 1 at (90, 0, 0).</summary>
        public static SubScene AddLevelSubScene()
        {
            return CityPlayer.AddInactive<SubScene>("Level SubScene", subScene =>
            {
                // Its props bake with its own general settings, which sit in a section of no place that never streams in:
                // at run time the city's stay the one settings singleton (the car conversion reads it).
                var bakingOnly = Add<SceneSectionComponent>(subScene.Content, "Level Settings Section", Vector3.zero);
                bakingOnly.SectionIndex = 2;
                Settings(bakingOnly.transform);
                var section = Add<SceneSectionComponent>(subScene.Content, "Level Section 1", new Vector3(90, 0, 0));
                section.SectionIndex = 1;
                Prop(section.transform, "Bench", new Vector3(90, 0, 0));
            });
        }

        /// <summary>The general settings each sub-scene bakes with (the city's and the level's): props take damage, physics is not culled.</summary>
        public static void Settings(Transform content)
        {
            var settings = Add<CommonGeneralSettingsAuthoring>(content, "General Settings", Vector3.zero);
            settings.CullPhysics = false;
            settings.PropsDamageSupport = true;
        }

        private static T Add<T>(Transform parent, string name, Vector3 position) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.position = position;
            return gameObject.AddComponent<T>();
        }

        private static Rigidbody Prop(Transform parent, string name, Vector3 position)
        {
            var body = Add<Rigidbody>(parent, name, position);
            body.mass = 50;
            body.gameObject.AddComponent<BoxCollider>();
            body.gameObject.AddComponent<PropsAuthoring>();
            return body;
        }

        /// <summary>Each prop's place, physics world and damage, the light props' lit lamps, and the loaded scene sections.</summary>
        public static void Print(TextWriter output, World world)
        {
            var manager = world.EntityManager;

            foreach (var prop in manager.CreateEntityQuery(typeof(PropsComponent)).ToEntityArray(Allocator.Temp))
            {
                var damaged = manager.IsComponentEnabled<PropsDamagedTag>(prop) || manager.IsComponentEnabled<PropsProcessDamageTag>(prop);
                var lamps = manager.HasComponent<LightFrameEntityHolderElement>(prop)
                    ? ", lamps lit " + manager.GetBuffer<LightFrameEntityHolderElement>(prop).AsNativeArray().ToArray()
                        .Select(f => manager.GetComponentData<LightFrameData>(f.FrameEntity))
                        .Sum(f => new[] { f.RedEntity, f.YellowEntity, f.GreenEntity }.Count(l => l != Entity.Null && manager.IsComponentEnabled<MaterialMeshInfo>(l)))
                    : "";
                output.WriteLine($"  prop {prop.Index} at {(Vector3)manager.GetComponentData<LocalTransform>(prop).Position} physics world {manager.GetSharedComponent<Unity.Physics.PhysicsWorldIndex>(prop).Value}, {(damaged ? "damaged" : "intact")}{lamps}");
            }

            var sections = manager.CreateEntityQuery(typeof(SceneSectionData)).ToEntityArray(Allocator.Temp)
                .Where(s => manager.HasComponent<RequestSceneLoaded>(s))
                .Select(s => manager.GetComponentData<SceneSectionData>(s).SubSectionIndex);
            output.WriteLine($"  loaded sections: {string.Join(", ", sections)}");
            output.WriteLine($"  NavMesh obstacles: {manager.CreateEntityQuery(typeof(NavMeshObstaclePrefabTag)).CalculateEntityCount()}");
        }
    }
}
