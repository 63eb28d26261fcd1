// Stand-in for the Unity player: the scene of the city and the player loop that runs it.
using System;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Core.Settings;
using Rentanix.DotsCity.Simulation.Initialization;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;

namespace DotsCity.Player
{
    /// <summary>
    /// Does the host's part: the default world, the scene objects with the values a scene gives
    /// them, and the frames. Every class in the scene is the project's own.
    /// </summary>
    public sealed class CityPlayer : IDisposable
    {
        private readonly TextWriter output;
        private RoadSceneRun roads;
        private CarRouteRun carRoute;
        private SelectionRun selection;
        private AstarScene astar;
        private bool traffic;
        private bool pedestrians;
        private bool bakedRoads;
        private bool publicTransport;
        private System.Collections.Generic.List<string[]> pedestrianNodes;
        private GameTrafficRun game;
        private Rentanix.DotsCity.Core.Sound.BuiltInSoundService sound;

        public CityPlayer(TextWriter output)
        {
            this.output = output;
        }

        public World World { get; private set; }

        public void Start(PlayerOptions options)
        {
            Rentanix.DotsCity.Events.Authoring.TriggerNodeConfigAuthoring triggerNodeConfig = null;
            PlayerLoopHost.Reset();
            // The Unity player makes this world by itself through the automatic bootstrap before
            // the first scene loads, whereas here this call makes it, ahead of every scene object
            // that Start adds below.
            World = DefaultWorldInitialization.Initialize("Default World");
            PlayerLoopHost.RunLoadMethods();
            SceneBootstrapBase.OnEntityLoaded += OnEntityLoaded;

            var camera = new GameObject("Main Camera") { tag = "MainCamera" };
            camera.AddComponent<Camera>();
            camera.transform.position = new Vector3(0, 30, -40);
            camera.transform.rotation = Quaternion.Euler(35, 0, 0);

            var settings = ScriptableObject.CreateInstance<GeneralSettingDataCore>();
            AddInactive<CitySettingsInitializerBase<GeneralSettingDataCore>>("City Settings", initializer => initializer.Settings = settings);
            AddInactive<SubScene>("EntitySubScene", subScene =>
            {
                BuildSubScene(subScene.Content);
                var marks = new System.Collections.Generic.List<(Rentanix.Gameplay.Road.TrafficNodeType, Vector3)>();
                int laneCount = 1;
                var roads = options.Roads != null ? RoadScene.Read(System.IO.File.OpenText(options.Roads), out laneCount, marks) : null;
                if (options.Baked) BakedRoadScene.BuildSubScene(subScene, roads, laneCount, marks);
                if (options.Traffic > 0 || options.Public) TrafficScene.BuildSubScene(subScene.Content, options.Traffic, options.Avoidance == "advanced");
                if (options.Public) PublicScene.BuildSubScene(subScene.Content);
                if (options.Sound) SoundScene.BuildSubScene(subScene.Content);
                if (options.Sound) triggerNodeConfig = LevelScene.BuildSubScene(subScene.Content);
                if (options.Traffic > 0) TrafficScene.AddCarPrefab(subScene.Content);
                if (options.Traffic > 0 && marks.Count > 0) TrafficScene.AddParking(subScene.Content);
                if (options.CustomPhysics) TrafficScene.UseCustomPhysics(subScene.Content);
                if (options.CustomPhysics || options.HullPhysics) TrafficScene.AddVehicleSettings(subScene.Content);
            });
            if (options.Sound) sound = SoundScene.AddSoundService();
            if (options.Sound) LevelScene.AddToScene(triggerNodeConfig, output);
            if (options.Sound) SoundScene.AddPlayer();
            if (options.Traffic > 0 || options.Public)
            {
                var carPool = TrafficScene.CarPool();
                if (options.Public) PublicScene.AddTrainHull(carPool);
                if (options.HullPhysics) TrafficScene.UseHullPhysics(carPool);
                AddInactive<TrafficInitializer>("Traffic Initializer", initializer => initializer.TrafficCarPoolGlobal = carPool);
            }

            // The car prefabs are converted with the pedestrian settings, which the pedestrian initializer holds.
            var skins = options.PedestrianNodes != null || options.PedestrianSkins == "hybrid-gpu" ? PedestrianNodesScene.AddSkins() : default;
            if (options.PedestrianSkins != null) PedestrianScene.AddCrowdSkins();
            if (options.Pedestrians > 0 || options.Traffic > 0 || options.Public) AddInactive<PedestrianInitializer>("Pedestrian Initializer", initializer =>
            {
                initializer.MinPedestrianCount = options.Pedestrians;
                if (skins.factory != null) RoadScene.SetField(initializer, "pedestrianSkinFactory", skins.factory);
                if (skins.preset != null) RoadScene.SetField(initializer, "animatorDataPreset", skins.preset);
                if (options.PedestrianSkins != null) RoadScene.SetField(initializer, "rigType", options.PedestrianSkins == "gpu" ? NpcRigType.PureGPU : NpcRigType.HybridAndGPU);
            });
            AddInactive<SceneBootstrapBase>("Bootstrap", null);
            traffic = options.Traffic > 0;
            if (traffic) game = new GameTrafficRun(output, options);
            pedestrians = options.Pedestrians > 0;
            publicTransport = options.Public;

            PrintGroups();

            if (options.Baked)
            {
                RoadSceneRun.AddLightService(output);
                bakedRoads = true;
            }
            else if (options.Roads != null)
            {
                roads = new RoadSceneRun(output, World, options.Roads, options.SaveRoads);
            }

            if (options.CarRoute != null && !options.Astar)
            {
                carRoute = new CarRouteRun(output, World, options.CarRoute.Value);
            }

            if (options.PedestrianNodes != null)
            {
                using var reader = File.OpenText(options.PedestrianNodes);
                pedestrianNodes = PedestrianNodesScene.Read(reader);
            }

            if (options.Select != null)
            {
                selection = new SelectionRun(output, World, options.Select == "traffic", options.Clicks);
            }

            if (options.Astar)
            {
                astar = AstarScene.Build(Rentanix.DotsCity.RuntimeRoad.RuntimeRoadManagerCustom.Instance, options.Baked);
                // Replacing the network under them destroys the agents the services route.
                if (!options.SaveRoads) astar.StartRoutes(output, World, options.CarRoute);
            }
        }

        /// <summary>The authoring objects of the city's sub-scene, baked into the world when it loads: the culling and the general settings.</summary>
        public static void BuildSubScene(Transform content)
        {
            AddCulling(content);
            LevelScene.Settings(content);
        }

        /// <summary>The culling config (in view within 60 m of the cull point, culled beyond 100 m) and the cull point at the origin.</summary>
        public static void AddCulling(Transform content)
        {
            var cullConfig = new GameObject("Cull Config");
            cullConfig.transform.SetParent(content, false);
            cullConfig.AddComponent<CullSystemConfigAuthoring>().HasCull = true;
            SetCullRanges(cullConfig.GetComponent<CullSystemConfigAuthoring>(), 60, 80, 100, 60, 80, 100);
            var cullPoint = new GameObject("Cull Point");
            cullPoint.transform.SetParent(content, false);
            cullPoint.AddComponent<CullPointAuthoring>();
        }

        /// <summary>The culling ranges of the config in metres: visible, pre-init and max distance in view of the camera, then out of it.</summary>
        public static void SetCullRanges(CullSystemConfigAuthoring config, params float[] ranges)
        {
            var names = new[] { "visibleDistance", "preinitDistance", "maxDistance", "behindVisibleDistance", "behindPreinitDistance", "behindMaxDistance" };
            for (int i = 0; i < names.Length; i++) RoadScene.SetField(config, names[i], ranges[i]);
        }

        /// <summary>A scene object: added inactive, given its serialized values, then activated, as loading a scene does.</summary>
        public static T AddInactive<T>(string name, Action<T> setup) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            var component = gameObject.AddComponent<T>();
            setup?.Invoke(component);
            gameObject.SetActive(true);
            return component;
        }

        private void OnEntityLoaded()
        {
            output.WriteLine($"[frame {Time.frameCount}] city entities loaded; bootstrap initialized the scene");
        }

        public void Run(int frames, float frameTime)
        {
            for (int i = 0; i < frames; i++)
            {
                selection?.BeforeFrame();
                PlayerLoopHost.RunFrame(frameTime);
                selection?.AfterFrame();
                roads?.Frame();
                carRoute?.Frame();
                astar?.Frame();
                game?.Frame();

                if (pedestrianNodes != null && PedestrianNodesScene.Place(output, World, pedestrianNodes))
                {
                    pedestrianNodes = null;
                }

                if (i == frames - 1 || (i + 1) % 60 == 0)
                {
                    PrintFrame();
                    roads?.PrintLights();
                    if (bakedRoads) RoadSceneRun.PrintLights(output, World);
                    astar?.Print(output);
                    if (traffic) TrafficScene.Print(output, World);
                    game?.Print();
                    if (pedestrians) PedestrianScene.Print(output, World);
                    if (publicTransport) PublicScene.Print(output, World);
                    if (sound != null) SoundScene.Print(output, sound);
                    if (sound != null) LevelScene.Print(output, World);
                }
            }

            roads?.Finish();
            if (bakedRoads) BakedRoadScene.Print(output, World);
            astar?.Print(output);
        }

        private void PrintGroups()
        {
            output.WriteLine("System groups of the default world:");
            foreach (var root in new ComponentSystemGroup[] { World.GetExistingSystemManaged<InitializationSystemGroup>(), World.GetExistingSystemManaged<SimulationSystemGroup>(), World.GetExistingSystemManaged<PresentationSystemGroup>() })
            {
                PrintGroup(root, 1);
            }
        }

        private void PrintGroup(ComponentSystemGroup group, int depth)
        {
            output.WriteLine(new string(' ', depth * 2) + group.GetType().Name);
            foreach (var child in group.Systems)
            {
                if (World.Systems.FirstOrDefault(s => s.SystemHandle == child) is ComponentSystemGroup childGroup)
                {
                    PrintGroup(childGroup, depth + 1);
                }
            }
        }

        private void PrintFrame()
        {
            var entityManager = World.EntityManager;
            int entities = entityManager.CreateEntityQuery(new EntityQueryBuilder(Unity.Collections.Allocator.Temp).WithOptions(EntityQueryOptions.IncludePrefab)).CalculateEntityCount();
            output.WriteLine($"[frame {Time.frameCount}] t={Time.time:0.00}s entities={entities}");

            // The game's vehicles (005) have no CulledEventTag: they are never culled.
            string Culling<T>()
            {
                var all = entityManager.CreateEntityQuery(typeof(T), typeof(CullStateComponent)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
                    .Where(e => !entityManager.HasComponent<PooledEventTag>(e) || !entityManager.IsComponentEnabled<PooledEventTag>(e)).ToArray();
                return $"{all.Count(e => entityManager.IsComponentEnabled<InViewOfCameraTag>(e))} in view, {all.Count(e => entityManager.HasComponent<CulledEventTag>(e) && entityManager.IsComponentEnabled<CulledEventTag>(e))} culled";
            }

            // Lane nodes a car stands on (TrafficNodeCalculateOverlapSystem) are unavailable for spawning.
            var taken = entityManager.CreateEntityQuery(typeof(Rentanix.DotsCity.Simulation.Road.TrafficNodeAvailableComponent), typeof(Unity.Transforms.LocalTransform)).ToEntityArray(Unity.Collections.Allocator.Temp).ToArray()
                .Where(n => !entityManager.GetComponentData<Rentanix.DotsCity.Simulation.Road.TrafficNodeAvailableComponent>(n).IsAvailable)
                .Select(n => ((Vector3)entityManager.GetComponentData<Unity.Transforms.LocalTransform>(n).Position).ToString());
            output.WriteLine($"  culling: lane nodes {Culling<Rentanix.DotsCity.Simulation.Road.TrafficNodeComponent>()} (a car on: {string.Join(" ", taken)}); cars {Culling<Rentanix.DotsCity.Simulation.Traffic.TrafficTag>()}; pedestrians {Culling<PedestrianMovementSettings>()}");
        }

        public void Dispose()
        {
            SceneBootstrapBase.OnEntityLoaded -= OnEntityLoaded;
            World?.Dispose();
            PlayerLoopHost.Reset();
        }
    }
}
