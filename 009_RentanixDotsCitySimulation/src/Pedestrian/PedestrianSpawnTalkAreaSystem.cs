/*
 * Spawns groups of talking pedestrians once per talk area, after the pedestrian spawner system.
 * Each requested area picks a random number of groups and places each group's centre inside its
 * circle or square. Two to four pedestrians spawn around each centre, sharing one talk end time
 * and, if the area has connections, getting a random destination node. All entity creation goes
 * through a command buffer, and the area is tagged as spawned so later updates skip it. The
 * spawner's initialized event re-enables the system unless ForceDisable is set.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Extensions;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Graphics;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    [UpdateInGroup(typeof(SpawnerGroup))]
    [UpdateAfter(typeof(PedestrianEntitySpawnerSystem))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial class PedestrianSpawnTalkAreaSystem : EndInitSystemBase
    {
        /// <summary>
        /// Holds the areas that have talk settings but have not spawned yet. RequireForUpdate on
        /// this query stops OnUpdate from running once every such area has been handled.
        /// </summary>
        private EntityQuery updateQuery;

        /// <summary>
        /// When true, the spawner's initialized event leaves this system's Enabled flag untouched.
        /// </summary>
        public bool ForceDisable { get; set; }

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            // This is a static event subscription, so OnDestroy must remove it, or the event keeps
            // a reference to this destroyed system.
            PedestrianEntitySpawnerSystem.OnInitialized += PedestrianEntitySpawnerSystem_OnInitialized;

            updateQuery = new EntityQueryBuilder(Allocator.Temp)
                .WithNone<NodeAreaSpawnedTag>()
                .WithAll<TalkAreaSettingsComponent>()
                .Build(this);

            RequireForUpdate(updateQuery);
        }

        [Preserve]
        protected override void OnDestroy()
        {
            base.OnDestroy();

            PedestrianEntitySpawnerSystem.OnInitialized -= PedestrianEntitySpawnerSystem_OnInitialized;
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var commandBuffer = GetCommandBuffer();

            var elapsedTime = (float)CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;
            var skinEntityBuffer = SystemAPI.GetSingletonBuffer<PedestrianEntityPrefabContainer>(true);
            var pedestrianSettingsReference = SystemAPI.GetSingleton<PedestrianSettingsReference>();
            var nodeSettingsComponentLookup = SystemAPI.GetComponentLookup<NodeSettingsComponent>(true);
            var nodeCapacityLookup = SystemAPI.GetComponentLookup<NodeCapacityComponent>(true);
            var seed = Extensions.MathUtilMethods.GetRandomSeed();

            foreach (var (buffer, spawnArea, talkAreaSettingsComponent, localTransform, entity) in
                SystemAPI.Query<DynamicBuffer<NodeConnectionDataElement>, SpawnAreaComponent, TalkAreaSettingsComponent, LocalTransform>()
                .WithAll<NodeAreaSpawnRequestedTag, NodeTalkAreaTag>()
                .WithNone<NodeAreaSpawnedTag>() // spawn once
                .WithEntityAccess())
            {
                var randomGen = new Unity.Mathematics.Random(seed);
                // NextInt excludes the upper bound, so MinSpawnCount 1 and MaxSpawnCount 4 give
                // one to three groups.
                var spawnCount = randomGen.NextInt(spawnArea.MinSpawnCount, spawnArea.MaxSpawnCount);

                for (int i = 0; i < spawnCount; i++)
                {
                    int angle = randomGen.NextInt(0, 360);

                    // This seed is shared by every member of the group and is varied by angle and
                    // index. It feeds the position helper and each spawned pedestrian.
                    uint randomSeed = seed.ModifySeed(angle * i);

                    Vector3 point = Vector3.zero;

                    if (spawnArea.AreaType == PedestrianAreaShapeType.Circle)
                    {
                        // Taking the square root of the uniform radius fraction keeps points
                        // evenly spread over the disk; a draw of 0.25 lands at half of AreaSize
                        // from the centre.
                        var circleOffset = randomGen.NextFloat2Direction() * math.sqrt(randomGen.NextFloat()) * spawnArea.AreaSize;
                        point = localTransform.Position + new float3(circleOffset.x, 0, circleOffset.y);
                    }
                    else
                    {
                        // The side length is twice AreaSize on X and Z, matching the circle's
                        // diameter.
                        var areaSize = new Vector3(spawnArea.AreaSize, 0, spawnArea.AreaSize) * 2;
                        point = localTransform.Position.RandomPointInBox(areaSize, randomGen);
                    }

                    int spawnedPeopleCount = 0;
                    // The upper bound is exclusive, so each group has two to four people.
                    int count = randomGen.NextInt(2, 5);
                    float talkTime = float.MaxValue;

                    // Zero means the talk time is limited, and the end time is absolute: elapsed
                    // 100 with min 5 and max 10 ends between 105 and 110. Any other value keeps
                    // float.MaxValue, so the talk never ends.
                    if (talkAreaSettingsComponent.UnlimitedTalkTime == 0)
                    {
                        talkTime = elapsedTime + randomGen.NextFloat(talkAreaSettingsComponent.MinTalkTime, talkAreaSettingsComponent.MaxTalkTime);
                    }

                    for (int j = 0; j < count; j++)
                    {
                        Vector3 pos;
                        Quaternion rot;

                        TalkPeopleSpawnHelper.GetSpawnPosition(j, angle, point, randomSeed, ref spawnedPeopleCount, out pos, out rot);

                        float3 target = float3.zero;
                        Entity targetEntity = Entity.Null;

                        // With no connections, or no destination found, target stays zero and
                        // targetEntity stays Entity.Null.
                        if (buffer.Length > 0)
                        {
                            targetEntity = PedestrianNodeEntityUtils.GetRandomDestinationEntity(buffer, nodeSettingsComponentLookup, nodeCapacityLookup, seed, default);

                            if (targetEntity != Entity.Null)
                            {
                                target = SystemAPI.GetComponent<LocalToWorld>(targetEntity).Position;
                            }
                        }

                        var pedestrianSettings = pedestrianSettingsReference.Config;

                        var entityPrefab = skinEntityBuffer.GetRandomPrefab(randomGen, out var skinIndex);
                        // The returned entity is a command-buffer placeholder, so any further
                        // components for it must be recorded in the same buffer, as the next two
                        // lines do.
                        var spawnedEntity = Spawn(ref commandBuffer, in pedestrianSettings, randomSeed, entityPrefab, skinIndex, pos, rot, targetEntity, target);
                        commandBuffer.AddComponent<TalkAreaComponent>(spawnedEntity);
                        PedestrianInitUtils.InitTalkState(ref commandBuffer, spawnedEntity, talkTime);
                    }
                }

                // Swapping the tags drops this area from both the loop and updateQuery, so each
                // area spawns its groups only once.
                commandBuffer.SetComponentEnabled<NodeAreaSpawnRequestedTag>(entity, false);
                commandBuffer.SetComponentEnabled<NodeAreaSpawnedTag>(entity, true);
            }

            // Runs after all commands for this update have been recorded.
            AddCommandBufferForProducer();
        }

        private static Entity Spawn(ref EntityCommandBuffer commandBuffer, in BlobAssetReference<PedestrianSettings> pedestrianSettings, uint seed, Entity entityPrefab, int skinIndex, Vector3 spawnPosition, Quaternion spawnRotation, Entity destinationEntity, float3 destination)
        {
            var spawnedEntity = commandBuffer.Instantiate(entityPrefab);

            // Destination and previous destination start equal, so the pedestrian begins with no
            // earlier target.
            var destinationComponent = new DestinationComponent()
            {
                Value = destination,
                PreviousDestination = destination,
                DestinationNode = destinationEntity,
                PreviuosDestinationNode = destinationEntity
            };

            var spawnParams = new SpawnParams()
            {
                DestinationComponent = destinationComponent,
                RigidTransform = new RigidTransform(spawnRotation, spawnPosition),
                Seed = seed,
                SkinIndex = skinIndex
            };

            PedestrianInitUtils.Initialize(ref commandBuffer, spawnedEntity, in spawnParams, in pedestrianSettings);

            return spawnedEntity;
        }

        /// <summary>
        /// Handles the spawner's initialization by re-enabling the system unless ForceDisable is
        /// set.
        /// </summary>
        private void PedestrianEntitySpawnerSystem_OnInitialized()
        {
            if (!ForceDisable)
            {
                Enabled = true;
            }
        }
    }
}
