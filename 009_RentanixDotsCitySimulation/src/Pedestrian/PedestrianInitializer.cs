/*
 * Initialize builds every pedestrian settings blob from the inspector fields and puts their
 * references on one new config entity. It adds a runtime prefab unless prefabs baked in the
 * sub-scene already exist, and it writes the action-to-movement bindings. It then registers the
 * pedestrian systems in the default world, choosing the skin, talk, bench, trigger and traffic
 * systems by the same fields. The blobs belong to this object until Dispose releases them, and
 * property changes after Initialize do not reach them.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Events;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Config;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Npc.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Starts the pedestrian simulation: its settings, the pedestrian prefab and the pedestrian systems of the default world.
    /// </summary>
    public class PedestrianInitializer : InitializerBase
    {
        /// <summary>
        /// Copied into PedestrianSpawnSettings, where the spawner adds new pedestrians up to this
        /// count and at most maxSpawnCountByIteration per wave.
        /// </summary>
        [SerializeField] private int minPedestrianCount = 50;
        [SerializeField] private int maxSpawnCountByIteration = 10;
        /// <summary>
        /// Each wave waits a random delay between these two values, in seconds of elapsed world
        /// time, for example 0.2 to 0.5.
        /// </summary>
        [SerializeField] private float minSpawnDelay = 0.2f;
        [SerializeField] private float maxSpawnDelay = 0.5f;
        /// <summary>
        /// The speeds, rotation speed and collider radius reach only the prefab this initializer
        /// creates. Prefabs baked in the sub-scene keep their own.
        /// </summary>
        [SerializeField] private float walkingSpeed = 1.4f;
        [SerializeField] private float runningSpeed = 3.5f;
        [SerializeField] private float rotationSpeed = 10f;
        [SerializeField] private float colliderRadius = 0.3f;
        /// <summary>
        /// Skin and rig type go into PedestrianSettings for Bake, and they also decide below which
        /// skin, shape and animator systems are registered.
        /// </summary>
        [SerializeField] private NpcSkinType skinType = NpcSkinType.RigShowOnlyInView;
        [SerializeField] private NpcRigType rigType = NpcRigType.HybridLegacy;
        /// <summary>
        /// These are optional, but when one that a rig needs is null, that rig's loading systems
        /// are not registered.
        /// </summary>
        [SerializeField] private HybridShapeFactory hybridShapeFactory;
        [SerializeField] private Factory.Pedestrian.PedestrianSkinFactory pedestrianSkinFactory;
        [SerializeField] private AnimatorDataPreset animatorDataPreset;
        /// <summary>
        /// Stored squared: 0.5 becomes 0.25 in DestinationConfig.AchieveDistanceSQ.
        /// </summary>
        [SerializeField] private float achieveDistance = 0.5f;
        /// <summary>
        /// Copied into PedestrianSettings.LerpRotation, which the sub-scene authoring always sets
        /// to true.
        /// </summary>
        [SerializeField] private bool lerpRotation = true;
        [SerializeField] private bool invokeSpawnEvent;
        /// <summary>
        /// Registers ProcessTrafficStationNodeSystem and sets the matching general settings flag.
        /// </summary>
        [SerializeField] private bool trafficPublicSupport;
        /// <summary>
        /// Copied unchanged into AntistuckConfig.TargetPointOffset.
        /// </summary>
        [SerializeField] private float antistuckTargetPointOffset = 3f;
        /// <summary>
        /// The two distances are stored squared (10 becomes 100, 1 stays 1). Height difference and
        /// recalc frequency are copied as they are.
        /// </summary>
        [SerializeField] private float navMaxDistanceToObstacle = 10f;
        [SerializeField] private float navMaxHeightDiff = 2f;
        [SerializeField] private float navRecalcFrequency = 1f;
        [SerializeField] private float navObstacleThresholdDistance = 1f;
        [SerializeField] private bool talkingSupport = true;
        /// <summary>
        /// x is the shortest and y the longest talk switch duration.
        /// </summary>
        [SerializeField] private Vector2 talkSwitchDuration = new Vector2(2, 5);
        /// <summary>
        /// Copied in order into a blob array of the same length; an empty array gives an empty blob
        /// array.
        /// </summary>
        [SerializeField] private AnimationState[] talkingStates = { AnimationState.Talking };
        [SerializeField] private bool triggerSupport = true;
        [SerializeField] private bool benchSystemSupport = true;
        /// <summary>
        /// x and y become MinSittingTime and MaxSittingTime.
        /// </summary>
        [SerializeField] private Vector2 sittingTime = new Vector2(5, 10);
        [SerializeField] private float triggerHashMapCellSize = 20f;
        /// <summary>
        /// One TriggerDataConfig is made per entry, in order. The default gives two, each with an
        /// impact duration of 5.
        /// </summary>
        [SerializeField] private float[] triggerImpactDurations = { 5f, 5f };

        /// <summary>
        /// These blobs are built in Initialize with the persistent allocator and owned by this
        /// component. Dispose releases all of them, including those left off the config entity when
        /// baked prefabs exist.
        /// </summary>
        private BlobAssetReference<PedestrianSpawnSettings> spawnSettings;
        private BlobAssetReference<PedestrianSettings> pedestrianSettings;
        private BlobAssetReference<DestinationConfig> destinationConfig;
        private BlobAssetReference<PedestrianGeneralSettingsData> generalSettings;
        private BlobAssetReference<AntistuckConfig> antistuckConfig;
        private BlobAssetReference<NavAgentConfig> navAgentConfig;
        private BlobAssetReference<TalkSpawnSettings> talkSpawnSettings;
        private BlobAssetReference<TriggerConfig> triggerConfig;
        private BlobAssetReference<BenchConfig> benchConfig;
        private BlobAssetReference<MiscConversionSettings> miscConversionSettings;

        public int MinPedestrianCount { get => minPedestrianCount; set => minPedestrianCount = value; }

        public bool InvokeSpawnEvent { get => invokeSpawnEvent; set => invokeSpawnEvent = value; }

        public bool TrafficPublicSupport { get => trafficPublicSupport; set => trafficPublicSupport = value; }

        public override void Initialize()
        {
            // Entities and systems alike go into the default GameObject-injection world.
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            // Every blob follows the same pattern. A temporary builder's root is filled from the
            // fields and turned into a persistent blob kept in a field, and the using block
            // disposes the builder.
            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var spawn = ref builder.ConstructRoot<PedestrianSpawnSettings>();
                spawn.MinPedestrianCount = minPedestrianCount;
                spawn.MaxSpawnCountByIteration = maxSpawnCountByIteration;
                spawn.MinSpawnDelay = minSpawnDelay;
                spawn.MaxSpawnDelay = maxSpawnDelay;
                spawnSettings = builder.CreateBlobAssetReference<PedestrianSpawnSettings>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var settings = ref builder.ConstructRoot<PedestrianSettings>();
                settings.LerpRotation = lerpRotation;
                settings.SkinType = skinType;
                settings.RigType = rigType;
                pedestrianSettings = builder.CreateBlobAssetReference<PedestrianSettings>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                // Only the achieve distance is set; InvokePostReachEvent keeps its default here,
                // unlike in the sub-scene authoring.
                builder.ConstructRoot<DestinationConfig>().AchieveDistanceSQ = achieveDistance * achieveDistance;
                destinationConfig = builder.CreateBlobAssetReference<DestinationConfig>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var general = ref builder.ConstructRoot<PedestrianGeneralSettingsData>();
                general.HasPedestrian = true;
                // Runtime makes Bake add SpawnEventTag when invokeSpawnEvent is on, so the spawner
                // can enable it per instance.
                general.EntityBakingType = EntityBakingType.Runtime;
                general.InvokeSpawnEvent = invokeSpawnEvent;
                general.TalkingSupport = talkingSupport;
                general.TriggerSupport = triggerSupport;
                general.BenchSystemSupport = benchSystemSupport;
                // The sub-scene authoring leaves TrafficPublicSupport at its default, so only this
                // path sets it.
                general.TrafficPublicSupport = trafficPublicSupport;
                generalSettings = builder.CreateBlobAssetReference<PedestrianGeneralSettingsData>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                builder.ConstructRoot<AntistuckConfig>().TargetPointOffset = antistuckTargetPointOffset;
                antistuckConfig = builder.CreateBlobAssetReference<AntistuckConfig>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var nav = ref builder.ConstructRoot<NavAgentConfig>();
                nav.MaxDistanceToObstacleSQ = navMaxDistanceToObstacle * navMaxDistanceToObstacle;
                nav.MaxHeightDiff = navMaxHeightDiff;
                nav.RecalcFrequency = navRecalcFrequency;
                nav.ObstacleThresholdDistanceSQ = navObstacleThresholdDistance * navObstacleThresholdDistance;
                navAgentConfig = builder.CreateBlobAssetReference<NavAgentConfig>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var talk = ref builder.ConstructRoot<TalkSpawnSettings>();
                talk.MinMaxSwitchDuration = new float2(talkSwitchDuration.x, talkSwitchDuration.y);
                // Allocate sizes the blob array and the loop fills it. The blob is created only
                // after every element is written.
                var states = builder.Allocate(ref talk.TalkingStates, talkingStates.Length);

                for (int i = 0; i < talkingStates.Length; i++)
                {
                    states[i] = talkingStates[i];
                }

                talkSpawnSettings = builder.CreateBlobAssetReference<TalkSpawnSettings>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var trigger = ref builder.ConstructRoot<TriggerConfig>();
                // The hash map capacity is fixed at 100 and not exposed.
                trigger.TriggerHashMapCapacity = 100;
                trigger.TriggerHashMapCellSize = triggerHashMapCellSize;
                var durations = builder.Allocate(ref trigger.TriggerDataConfigs, triggerImpactDurations.Length);

                for (int i = 0; i < triggerImpactDurations.Length; i++)
                {
                    durations[i].ImpactTriggerDuration = triggerImpactDurations[i];
                }

                triggerConfig = builder.CreateBlobAssetReference<TriggerConfig>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                ref var bench = ref builder.ConstructRoot<BenchConfig>();
                // The bench movement values are fixed, and only the sitting time range comes from
                // the inspector. SitPointDistanceSQ is squared, so 0.01 means within 0.1.
                bench.SittingRotationSpeed = 5;
                bench.SittingMovementSpeed = 5;
                bench.SitPointDistanceSQ = 0.01f;
                bench.EntryDistance = 0.3f;
                bench.MinSittingTime = sittingTime.x;
                bench.MaxSittingTime = sittingTime.y;
                benchConfig = builder.CreateBlobAssetReference<BenchConfig>(Allocator.Persistent);
            }

            using (var builder = new BlobBuilder(Allocator.Temp))
            {
                // All fields keep their defaults.
                builder.ConstructRoot<MiscConversionSettings>();
                miscConversionSettings = builder.CreateBlobAssetReference<MiscConversionSettings>(Allocator.Persistent);
            }

            // Pedestrians baked in the sub-scene (PedestrianSettingsAuthoring) come with their prefabs and settings.
            var bakedPrefabs = entityManager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).CalculateEntityCount() > 0;
            // One config entity carries every reference, so each can be read as a singleton. A
            // second entity with the same reference type would make singleton reads fail.
            var config = entityManager.CreateEntity();
            entityManager.AddComponentData(config, new PedestrianSpawnSettingsReference { Config = spawnSettings });
            entityManager.AddComponentData(config, new AntistuckConfigReference { Config = antistuckConfig });
            entityManager.AddComponentData(config, new NavAgentConfigReference { Config = navAgentConfig });
            entityManager.AddComponentData(config, new TalkSpawnSettingsReference { Config = talkSpawnSettings });
            entityManager.AddComponentData(config, new TriggerConfigReference { Config = triggerConfig });
            entityManager.AddComponentData(config, new BenchConfigReference { Config = benchConfig });
            // This flag set holds exactly the three states bound to MovementState.Idle below.
            entityManager.AddComponentData(config, new CommonStateData { IdleStates = ActionState.Idle | ActionState.WaitForGreenLight | ActionState.Sitting });

            // A baked settings entity already has these four references and the prefab buffer, so
            // adding them here as well would leave two of each singleton.
            if (!bakedPrefabs)
            {
                entityManager.AddComponentData(config, new PedestrianSettingsReference { Config = pedestrianSettings });
                entityManager.AddComponentData(config, new DestinationConfigReference { Config = destinationConfig });
                entityManager.AddComponentData(config, new PedestrianGeneralSettingsReference { Config = generalSettings });
                entityManager.AddComponentData(config, new MiscConversionSettingsReference { Config = miscConversionSettings });
                // This must follow the four references above, because CreatePrefab reads them back
                // from the config entity.
                var prefab = CreatePrefab(entityManager, config);
                // This prefab becomes the only entry of the buffer the spawner draws from.
                entityManager.AddBuffer<PedestrianEntityPrefabContainer>(config).Add(new PedestrianEntityPrefabContainer { PrefabEntity = prefab });
            }

            // Each call makes one binding entity. The three waiting states map to
            // MovementState.Idle, and moving and crossing map to Walking.
            Bind(entityManager, ActionState.Idle, MovementState.Idle);
            Bind(entityManager, ActionState.WaitForGreenLight, MovementState.Idle);
            Bind(entityManager, ActionState.Sitting, MovementState.Idle);
            Bind(entityManager, ActionState.MovingToNextTargetPoint, MovementState.Walking);
            Bind(entityManager, ActionState.CrossingTheRoad, MovementState.Walking);

            // These core systems are always registered. PedestrianEntitySpawnerSystem is marked
            // DisableAutoCreation and runs only because it is added here. The second type
            // parameter picks each system's group.
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<SpawnEventSystem, SpawnerGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<PedestrianEntitySpawnerSystem, SpawnerGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<ProcessDefaultNodeSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianIdleTimeSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianStateSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianMovementSystem, PedestrianFixedSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<HealthNoRagdollSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PoolNoRagdollSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<AntistuckTargetSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<DisableSpawnAreaSystem, LateEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<NpcProcessHitReactionSystem, StructuralSystemGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<NpcRagdollSystem, MainThreadInitGroup>();
            NodeHashMapSystem.Register();

            // Talk systems are registered only with talking support, the same flag written into
            // the general settings blob.
            if (talkingSupport)
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<PedestrianSpawnTalkAreaSystem, SpawnerGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<SwitchTalkingKeySystem, MainThreadEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<StopTalkStateSystem, MainThreadEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemManaged<DisableTalkStateSystem, MainThreadEventGroup>();
            }

            // Without the factory, HybridShapeGPU pedestrians get no shape systems.
            if (rigType == NpcRigType.HybridShapeGPU && hybridShapeFactory != null)
            {
                // Initialize hands the same factory to both shape loaders.
                DefaultWorldUtils.CreateAndAddSystemManaged<LoadHybridShapeSystem, MainThreadEventGroup>().Initialize(hybridShapeFactory);
                DefaultWorldUtils.CreateAndAddSystemManaged<LoadAlwaysHybridShapeSystem, MainThreadEventGroup>().Initialize(hybridShapeFactory);
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<UnloadHybridShapeSystem, MainThreadEventGroup>();
            }

            // Legacy skin systems need a skin, a skin factory and an animator preset. If either of
            // the last two is missing, none of them is registered.
            if (rigType == NpcRigType.HybridLegacy && skinType != NpcSkinType.NoSkin && pedestrianSkinFactory != null && animatorDataPreset != null)
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<AnimatorDataProviderSystem, MainThreadInitGroup>().Initialize(animatorDataPreset);
                DefaultWorldUtils.CreateAndAddSystemManaged<LoadHybridSkinSystem, MainThreadEventGroup>().Initialize(pedestrianSkinFactory);
                DefaultWorldUtils.CreateAndAddSystemManaged<LoadAlwaysHybridSkinSystem, MainThreadEventGroup>().Initialize(pedestrianSkinFactory);
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<UnloadHybridSkinSystem, MainThreadEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<AnimatorCustomUnloadSkinListenerSystem, MainThreadEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LegacyAnimatorSystem, MainThreadInitGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LegacyAnimatorCustomStateSystem, MainThreadInitGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LegacyAnimatorCustomExitStateSystem, MainThreadInitGroup>();

                // Bench exit handling for legacy skins needs both bench support and a skinned rig
                // from this block.
                if (benchSystemSupport)
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<BenchWaitForExitLegacySkinSystem, MainThreadInitGroup>();
                }
            }

            // GPU skin loading covers both GPU rigs and needs no factory.
            if ((rigType == NpcRigType.PureGPU || rigType == NpcRigType.HybridAndGPU) && skinType != NpcSkinType.NoSkin)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LoadGPUSkinSystem, EarlyEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LoadPermamentGPUSkinSystem, EarlyEventGroup>();
            }

            // With the hybrid rig a pedestrian out of view keeps (LoadInitialHybridGPUSkinSystem2) or gets back its GPU skin.
            if (rigType == NpcRigType.PureGPU && skinType != NpcSkinType.NoSkin)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<UnloadGPUSkinSystem, LateEventGroup>();
            }

            // This block and the legacy block above exclude each other by rig type, so
            // AnimatorDataProviderSystem and the legacy animator systems are created once at most.
            if (rigType == NpcRigType.HybridAndGPU && skinType != NpcSkinType.NoSkin && pedestrianSkinFactory != null && animatorDataPreset != null)
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<AnimatorDataProviderSystem, MainThreadInitGroup>().Initialize(animatorDataPreset);
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LoadInitialHybridGPUSkinSystem, EarlyEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LoadInitialHybridGPUSkinSystem2, EarlyEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LoadInitialHybridGPUSkinSystem3, EarlyEventGroup>();
                // Only the hybrid GPU loader gets the skin factory.
                DefaultWorldUtils.CreateAndAddSystemManaged<LoadHybridGPUSkinSystem, MainThreadEventGroup>().Initialize(pedestrianSkinFactory);
                DefaultWorldUtils.CreateAndAddSystemManaged<UnloadHybridGPUSkinSystem, MainThreadEventGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LegacyAnimatorSystem, MainThreadInitGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LegacyAnimatorCustomStateSystem, MainThreadInitGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<LegacyAnimatorCustomExitStateSystem, MainThreadInitGroup>();

                if (benchSystemSupport)
                {
                    DefaultWorldUtils.CreateAndAddSystemUnmanaged<BenchWaitForExitLegacySkinSystem, MainThreadInitGroup>();
                }
            }

            // Bench, trigger and traffic systems follow the same flags written into the general
            // settings blob.
            if (benchSystemSupport)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<ProcessEnteredSeatNodeSystem, StructuralSystemGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianBenchStateSystem, SimulationGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianMovementSittingSystem, PedestrianFixedSimulationGroup>();
            }

            if (triggerSupport)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<AreaTriggerSystem, LateSimulationGroup>();
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<AreaTriggerPlaybackSystem, LateSimulationGroup>();
            }

            // Hash map, collision and navigation systems are always registered.
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<NpcHashMapSystem, HashMapGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PedestrianNodeCapacitySystem, HashMapGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<CalculateCollisionSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<NpcRecalculateNavTargetSystem, NavSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<NavAgentNavigationSystem, NavSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<NavAgentPersistTargetListenerSystem, NavSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<RevertNavAgentTargetSystem, MainThreadEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<ForceDisableAvoidanceSystem, LateEventGroup>();

            if (trafficPublicSupport)
            {
                DefaultWorldUtils.CreateAndAddSystemUnmanaged<ProcessTrafficStationNodeSystem, MainThreadEventGroup>();
            }
        }

        public override void Dispose()
        {
            // All blobs are created together in Initialize, so the first one's IsCreated stands
            // for all of them. Calling Dispose before Initialize does nothing.
            if (spawnSettings.IsCreated)
            {
                spawnSettings.Dispose();
                pedestrianSettings.Dispose();
                destinationConfig.Dispose();
                generalSettings.Dispose();
                antistuckConfig.Dispose();
                navAgentConfig.Dispose();
                talkSpawnSettings.Dispose();
                triggerConfig.Dispose();
                benchConfig.Dispose();
                miscConversionSettings.Dispose();
            }
        }

        private static void Bind(EntityManager entityManager, ActionState actionState, MovementState movementState)
        {
            // Each binding is a separate entity, so binding the same pair twice creates two
            // entities.
            var binding = entityManager.CreateEntity();
            entityManager.AddComponentData(binding, new MovementStateActionBindingData { PedestrianActionState = actionState, PedestrianMovementState = movementState });
        }

        /// <summary>
        /// The pedestrian prefab: a walker of the collider radius and speeds, converted at run time
        /// (EntityBakingType.Runtime) into the runtime pedestrian of the settings (PedestrianEntityBakingUtils), with the
        /// city's general settings when the scene has them.
        /// </summary>
        private Entity CreatePrefab(EntityManager entityManager, Entity config)
        {
            // The Prefab tag keeps the entity out of ordinary queries, and instances made from it
            // do not carry that tag.
            var prefab = entityManager.CreateEntity(typeof(Prefab), typeof(LocalTransform), typeof(StateComponent), typeof(CircleColliderComponent), typeof(PedestrianMovementSettings));
            entityManager.SetComponentData(prefab, new CircleColliderComponent { Radius = colliderRadius });
            entityManager.SetComponentData(prefab, new PedestrianMovementSettings { WalkingValue = walkingSpeed, RunningValue = runningSpeed, RotationSpeed = rotationSpeed });

            // Missing general settings singletons leave these as default structs, which are passed
            // to Bake as they are.
            entityManager.CreateEntityQuery(typeof(GeneralCoreSettingsDataReference)).TryGetSingleton<GeneralCoreSettingsDataReference>(out var generalCoreSettings);
            entityManager.CreateEntityQuery(typeof(CommonGeneralSettingsReference)).TryGetSingleton<CommonGeneralSettingsReference>(out var commonGeneralSettings);
            // Bake writes through a command buffer, which is played back at once so the prefab is
            // complete before it goes into the prefab buffer.
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            // The entity manager is passed by ref because Bake reads the cull config from it
            // directly.
            PedestrianEntityBakingUtils.Bake(ref commandBuffer, ref entityManager, prefab, entityManager.GetComponentData<MiscConversionSettingsReference>(config), generalCoreSettings, commonGeneralSettings,
                entityManager.GetComponentData<PedestrianGeneralSettingsReference>(config), entityManager.GetComponentData<PedestrianSettingsReference>(config));
            commandBuffer.Playback(entityManager);
            commandBuffer.Dispose();

            // As the baked pedestrians (PedestrianSystems): with the trigger node config activated, they raise trigger node events.
            var triggerNodeConfigQuery = entityManager.CreateEntityQuery(ComponentType.ReadOnly<TriggerNodeConfigReference>());
            // TriggerNodeTag is added only when the trigger node config exists and is activated.
            if (triggerNodeConfigQuery.TryGetSingleton<TriggerNodeConfigReference>(out var triggerNodeConfig) && triggerNodeConfig.Config.Value.IsActivated)
            {
                entityManager.AddComponent<TriggerNodeTag>(prefab);
                // Set on the entity manager directly, since the prefab already exists after
                // playback, so it starts switched off.
                entityManager.SetComponentEnabled<TriggerNodeTag>(prefab, false);
            }

            return prefab;
        }
    }
}
