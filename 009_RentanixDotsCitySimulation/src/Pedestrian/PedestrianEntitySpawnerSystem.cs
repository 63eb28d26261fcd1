/*
 * Destroys pedestrians whose PooledEventTag is on, every frame. When the spawn delay has passed
 * and active pedestrians number fewer than MinPedestrianCount, it tries random enabled nodes,
 * picks a connected target through PedestrianNodeEntityUtils and instantiates a random prefab
 * there. New pedestrians are queued on a temporary command buffer that is played back before
 * OnUpdate returns. The seed and nextSpawnTime persist across frames, so each wave draws from a
 * new seed.
 */
using System;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Random = Unity.Mathematics.Random;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Keeps the city at MinPedestrianCount pedestrians: pooled pedestrians leave the world, and after every spawn delay
    /// up to MaxSpawnCountByIteration new ones start on random spawn nodes, walking to a connected node.
    /// </summary>
    [UpdateInGroup(typeof(SpawnerGroup))]
    [DisableAutoCreation]
    public partial class PedestrianEntitySpawnerSystem : SystemBase
    {
        /// <summary>
        /// Raised once, on the first update, which is the first frame where all three required
        /// singletons exist.
        /// </summary>
        public static event Action OnInitialized;

        private EntityQuery nodeQuery;
        private EntityQuery pedestrianQuery;
        private EntityQuery pooledQuery;
        private bool initialized;
        private double nextSpawnTime;
        private uint seed = 1;

        protected override void OnCreate()
        {
            nodeQuery = SystemAPI.QueryBuilder().WithAll<NodeSettingsComponent, NodeConnectionDataElement, NodeLightSettingsComponent, LocalToWorld>().Build();
            // Active pedestrians are those whose PooledEventTag is disabled.
            pedestrianQuery = SystemAPI.QueryBuilder().WithAll<PedestrianMovementSettings>().WithDisabled<PooledEventTag>().Build();
            // WithAll on an enableable tag matches only entities where it is enabled.
            pooledQuery = SystemAPI.QueryBuilder().WithAll<PedestrianMovementSettings, PooledEventTag>().Build();
            RequireForUpdate<PedestrianSpawnSettingsReference>();
            RequireForUpdate<PedestrianEntityPrefabContainer>();
            RequireForUpdate<PedestrianSettingsReference>();
        }

        protected override void OnUpdate()
        {
            if (!initialized)
            {
                initialized = true;
                OnInitialized?.Invoke();
            }

            // Pooled pedestrians are destroyed immediately, even in frames where no spawn is due.
            EntityManager.DestroyEntity(pooledQuery);

            ref var settings = ref SystemAPI.GetSingleton<PedestrianSpawnSettingsReference>().Config.Value;
            var now = SystemAPI.Time.ElapsedTime;
            // Example: MinPedestrianCount 50, 45 active and MaxSpawnCountByIteration 10 give 5.
            // With 50 or more active the result is zero or negative and nothing spawns.
            var spawnCount = math.min(settings.MinPedestrianCount - pedestrianQuery.CalculateEntityCount(), settings.MaxSpawnCountByIteration);

            if (now < nextSpawnTime || spawnCount <= 0)
            {
                return;
            }

            // The previous seed and the elapsed time in milliseconds go to ModifySeed, for example
            // 12.3456 s gives 12345.
            seed = seed.ModifySeed((int)(now * 1000));
            var random = new Random(seed);
            // The next wave time is set before any attempt, so a wave that places nobody still
            // waits the full delay.
            nextSpawnTime = now + random.NextFloat(settings.MinSpawnDelay, settings.MaxSpawnDelay);

            var nodes = nodeQuery.ToEntityArray(Allocator.Temp);
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            var prefabs = SystemAPI.GetSingletonBuffer<PedestrianEntityPrefabContainer>(true);
            var pedestrianSettings = SystemAPI.GetSingleton<PedestrianSettingsReference>().Config;
            var spawnParams = new PedestrianSpawnUtils.SpawnRequestParams
            {
                NodeLightSettingsLookup = SystemAPI.GetComponentLookup<NodeLightSettingsComponent>(true),
                WorldTransformLookup = SystemAPI.GetComponentLookup<LocalToWorld>(true),
            };
            var nodeSettingsLookup = SystemAPI.GetComponentLookup<NodeSettingsComponent>(true);
            var nodeCapacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>(true);
            var connectionLookup = SystemAPI.GetBufferLookup<NodeConnectionDataElement>(true);

            // The cap is recomputed from the remaining count. With spawnCount 3 the first check
            // allows 12 attempts; after two successes only attempts below 4 continue. With no
            // nodes the loop does not run.
            for (int attempt = 0; attempt < spawnCount * 4 && spawnCount > 0 && nodes.Length > 0; attempt++)
            {
                var source = nodes[random.NextInt(0, nodes.Length)];
                var sourceSettings = nodeSettingsLookup[source];

                // A node is skipped when its NodeSettingsComponent is disabled or the roll misses.
                // For example, ChanceToSpawn 0.3 lets about 30% of picks through.
                if (!nodeSettingsLookup.IsComponentEnabled(source) || random.NextFloat() >= sourceSettings.ChanceToSpawn)
                {
                    continue;
                }

                // Each attempt gets its own seed, so a node picked twice can yield different
                // targets.
                var target = PedestrianNodeEntityUtils.GetRandomDestinationEntity(connectionLookup[source], nodeSettingsLookup, nodeCapacityLookup, seed.ModifySeed(attempt), sourceSettings.SumWeight);

                // The target is rejected when there is none or it lacks LocalToWorld, which Spawn
                // reads.
                if (target == Entity.Null || !spawnParams.WorldTransformLookup.HasComponent(target))
                {
                    continue;
                }

                // The count drops only on a successful placement.
                spawnCount--;
                var prefab = prefabs.GetRandomPrefab(random, out var skinIndex);
                var pedestrian = commandBuffer.Instantiate(prefab);

                // The prefab is checked because the instance is still a deferred entity in the
                // buffer. Baking adds the tag switched off, and here each instance enables it.
                if (EntityManager.HasComponent<SpawnEventTag>(prefab))
                {
                    commandBuffer.SetComponentEnabled<SpawnEventTag>(pedestrian, true);
                }

                Spawn(ref commandBuffer, ref spawnParams, ref random, pedestrian, source, target, nodeSettingsLookup[target], skinIndex, pedestrianSettings);
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
        }

        /// <summary>
        /// The same spawnParams is reused for every pedestrian of the wave, and its per-pedestrian
        /// fields are overwritten each call.
        /// </summary>
        private static void Spawn(ref EntityCommandBuffer commandBuffer, ref PedestrianSpawnUtils.SpawnRequestParams spawnParams, ref Random random,
            Entity pedestrian, Entity source, Entity target, NodeSettingsComponent targetSettings, int skinIndex, in BlobAssetReference<PedestrianSettings> pedestrianSettings)
        {
            var sourcePosition = spawnParams.WorldTransformLookup[source].Position;
            var targetTransform = spawnParams.WorldTransformLookup[target];
            var sourceLight = spawnParams.NodeLightSettingsLookup[source];
            var direction = math.normalizesafe((targetTransform.Position - sourcePosition).Flat(), math.forward());
            var rotation = quaternion.LookRotationSafe(direction, math.up());

            // The destination light is the source's light only when the two nodes form a
            // crosswalk. The custom achieve distance is squared, so 2 becomes 4.
            PedestrianInitUtils.Initialize(ref commandBuffer, pedestrian, new SpawnParams
            {
                DestinationComponent = new DestinationComponent
                {
                    DestinationNode = target,
                    PreviuosDestinationNode = source,
                    Value = DestinationNodeUtils.GetDestination(random, targetSettings, targetTransform),
                    PreviousDestination = sourcePosition,
                    DestinationLightEntity = sourceLight.IsCrosswalk(spawnParams.NodeLightSettingsLookup[target]) ? sourceLight.LightEntity : Entity.Null,
                    CustomAchieveDistanceSQ = targetSettings.CustomAchieveDistance * targetSettings.CustomAchieveDistance,
                },
                RigidTransform = new RigidTransform(rotation, sourcePosition),
                Seed = random.state,
                SkinIndex = skinIndex,
            }, pedestrianSettings);

            // These fields must be set before the helper call, which reads them through
            // spawnParams.
            spawnParams.SourceEntity = source;
            spawnParams.DstEntity = target;
            spawnParams.PedestrianEntity = pedestrian;
            spawnParams.TargetNodeSettings = targetSettings;
            // The final position comes from DefaultNodeSpawnHelper. The second SetComponent
            // replaces the transform that Initialize queued, because the later command wins at
            // playback.
            var position = DefaultNodeSpawnHelper.GetSpawnPositionAndSetCustomParams(ref commandBuffer, ref spawnParams, sourcePosition, targetTransform.Position, random);
            commandBuffer.SetComponent(pedestrian, LocalTransform.FromPositionRotation(position, rotation));
        }
    }
}
