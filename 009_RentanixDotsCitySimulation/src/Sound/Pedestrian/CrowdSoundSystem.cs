/*
 * Sets a crowd ambience volume from how many NPCs fill the spatial-hash cells around the single
 * player. Each update the system reads the player position and the NPC multi-hash map singleton.
 * It then runs a job on the calling thread over every entity that has crowd sound data. The job
 * counts NPCs in an inner and an outer set of cells, blends the counts into a target volume, fades
 * it with player height, and eases the current volume toward it. One keys list is reused for every
 * pass and cleared before each fill.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Npc;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Rentanix.Extensions;
using Rentanix.DotsCity.Simulation.General;

namespace Rentanix.DotsCity.Simulation.Sound.Pedestrian
{
    [BurstCompile]
    [UpdateInGroup(typeof(BeginSimulationGroup), OrderLast = true)]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial struct CrowdSoundSystem : ISystem
    {
        private EntityQuery playerQuery;
        /// <summary>
        /// Scratch buffer of cell hash keys, created with capacity nine and disposed in OnDestroy.
        /// </summary>
        private NativeList<int> keys;

        [BurstCompile]
        public void OnCreate(ref SystemState state)
        {
            keys = new NativeList<int>(9, Allocator.Persistent);

            playerQuery = SystemAPI.QueryBuilder().WithAll<PlayerTag, LocalTransform>().Build();

            state.RequireForUpdate(playerQuery);

            state.RequireForUpdate<NpcHashMapSystem.Singleton>();
        }

        public void OnDestroy(ref SystemState state)
        {
            if (keys.IsCreated)
            {
                keys.Dispose();
            }
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            int playerCount = playerQuery.CalculateEntityCount();

            // Zero or several players skip the update, since GetSingleton below needs exactly one
            // match.
            if (playerCount != 1)
                return;

            var playerSystem = playerQuery.GetSingleton<LocalTransform>();

            var crowdSoundJob = new CrowdSoundJob
            {
                HashKeys = keys,
                NpcHashMapSingleton = SystemAPI.GetSingleton<NpcHashMapSystem.Singleton>(),
                PlayerPosition = playerSystem.Position,
                DeltaTime = state.WorldUnmanaged.Time.DeltaTime
            };

            // Run executes the job immediately and in sequence, so the single keys list is never
            // filled for two entities at once.
            crowdSoundJob.Run();
        }

        [BurstCompile]
        public partial struct CrowdSoundJob : IJobEntity
        {
            public NativeList<int> HashKeys;

            [ReadOnly]
            public NpcHashMapSystem.Singleton NpcHashMapSingleton;

            [ReadOnly]
            public float3 PlayerPosition;

            [ReadOnly]
            public float DeltaTime;

            private void Execute(ref CrowdSoundVolume crowdSoundVolume, ref SoundVolume soundVolume, in CrowdSoundData crowdSoundData)
            {
                int innerNpcCount = 0;
                int outerNpcCount = 0;

                HashKeys.Clear();
                var playerPoint = PlayerPosition.Flat();
                // Fills the cleared list with cell hashes around the flattened player point,
                // spaced by the inner offset.
                HashMapHelper.GetHashMapPosition9Cells(ref HashKeys, playerPoint, NpcHashMapSystem.CellSize, crowdSoundData.InnerCellOffset);

                for (int i = 0; i < HashKeys.Length; i++)
                {
                    var hash = HashKeys[i];
                    var npcCount = NpcHashMapSingleton.NpcMultiHashMap.CountValuesForKey(hash);
                    innerNpcCount += npcCount;
                }

                HashKeys.Clear();
                HashMapHelper.GetHashMapPosition9Cells(ref HashKeys, playerPoint, NpcHashMapSystem.CellSize, crowdSoundData.OuterCellOffset);

                for (int i = 0; i < HashKeys.Length; i++)
                {
                    var hash = HashKeys[i];
                    var npcCount = NpcHashMapSingleton.NpcMultiHashMap.CountValuesForKey(hash);
                    outerNpcCount += npcCount;
                }

                // The floor volume applies only once the combined count reaches
                // MinCrowdSoundCount, so a sparse crowd can fall to silence.
                var minVolume = (innerNpcCount + outerNpcCount) >= crowdSoundData.MinCrowdSoundCount ? crowdSoundData.MinVolume : 0;

                var innerVolume = innerNpcCount / (float)crowdSoundData.InnerCrowdSoundCount;
                var outerVolume = outerNpcCount / (float)crowdSoundData.OuterCrowdSoundCount;
                outerVolume = math.clamp(outerVolume, minVolume, crowdSoundData.OuterMaxVolume);
                // Example: 5 inner NPCs against an InnerCrowdSoundCount of 10 give 0.5. 20 outer
                // NPCs against 40 give 0.5, which is clamped to OuterMaxVolume and then scaled by
                // a MaxVolume of 1 minus 0.5 to 0.25. The total is 0.75.
                outerVolume *= (crowdSoundData.MaxVolume - innerVolume);

                var totalVolume = innerVolume + outerVolume;
                totalVolume = math.clamp(totalVolume, minVolume, crowdSoundData.MaxVolume);

                // Height is taken as the absolute y, so positions below zero fade the same way as
                // those above.
                var playerHeight = math.abs(PlayerPosition.y);

                if (playerHeight >= crowdSoundData.MinHeightMuting)
                {
                    float heightMultipler = 0;

                    if (playerHeight < crowdSoundData.MaxHeight)
                    {
                        // With MinHeightMuting 10, MaxHeight 30 and a height of 20, unlerp gives
                        // 0.5, so the multiplier is 0.5. At or above MaxHeight it stays 0 and
                        // mutes the sound.
                        heightMultipler = 1f - math.unlerp(crowdSoundData.MinHeightMuting, crowdSoundData.MaxHeight, playerHeight);
                    }

                    totalVolume *= heightMultipler;
                }

                crowdSoundVolume.TargetVolume = totalVolume;
                // Each frame covers a fraction LerpVolumeSpeed times DeltaTime of the gap. For
                // example, a speed of 5 at 0.02 seconds closes 10 percent of it.
                crowdSoundVolume.CurrentVolume = math.lerp(crowdSoundVolume.CurrentVolume, crowdSoundVolume.TargetVolume, crowdSoundData.LerpVolumeSpeed * DeltaTime);

                // The smoothed current value, not the target, is written to the sound volume.
                soundVolume.Volume = crowdSoundVolume.CurrentVolume;
            }
        }
    }
}
