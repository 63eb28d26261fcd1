/*
 * Gives each traffic entity whose init tag is enabled a driving behavior profile. The job picks
 * one profile from the weighted config list, then rolls each behavior value within that profile's
 * x..y range. If the entity also has a lane-change component, the job copies the profile's
 * lane-change duration onto it. The init tag is then disabled, so the entity drops out of the
 * query until the tag is enabled again.
 */
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(PreEarlyJobGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    public partial struct TrafficBehaviorInitSystem : ISystem
    {
        /// <summary>
        /// Matches entities with TrafficBehaviorInitTag enabled.
        /// </summary>
        private EntityQuery updateQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            updateQuery = SystemAPI.QueryBuilder()
                .WithAll<TrafficBehaviorInitTag>()
                .Build();

            // Updates are skipped while no entity matches, so GetSingleton in OnUpdate runs only
            // when there is work.
            state.RequireForUpdate(updateQuery);
        }

        [BurstCompile]
        void ISystem.OnUpdate(ref SystemState state)
        {
            var behaviorInitJob = new BehaviorInitJob()
            {
                TrafficChangeLaneComponentLookup = SystemAPI.GetComponentLookup<TrafficChangeLaneComponent>(false),
                TrafficBehaviorConfigReference = SystemAPI.GetSingleton<TrafficBehaviorConfigReference>(),
                CurrentTime = (float)SystemAPI.Time.ElapsedTime,
            };

            // Schedule runs the job on one thread after the existing dependency, which lets it
            // write through the component lookup.
            state.Dependency = behaviorInitJob.Schedule(state.Dependency);
        }

        [BurstCompile]
        partial struct BehaviorInitJob : IJobEntity
        {
            public ComponentLookup<TrafficChangeLaneComponent> TrafficChangeLaneComponentLookup;
            [ReadOnly] public TrafficBehaviorConfigReference TrafficBehaviorConfigReference;
            [ReadOnly] public float CurrentTime;

            private void Execute(
                Entity entity,
                ref TrafficBehaviorComponent trafficBehaviorComponent,
                EnabledRefRW<TrafficBehaviorInitTag> trafficBehaviorInitTagRW)
            {
                // Clearing the tag first means every later step runs once per enable of the tag.
                trafficBehaviorInitTagRW.ValueRW = false;

                // The seed comes from elapsed time and the entity, so entities set up in the same
                // frame get different rolls.
                var random = UnityMathematicsExtension.GetRandomGen(CurrentTime, entity, 0);

                var randomWeightResult = random.NextFloat(0, TrafficBehaviorConfigReference.Config.Value.SumWeight);

                var currentSumWeight = 0f;

                // Keeps its default value if no weight interval matches, for example when the roll
                // is exactly 0.
                TrafficBehaviorConfig behaviorConfig = new();

                for (int i = 0; i < TrafficBehaviorConfigReference.Config.Value.Data.Length; i++)
                {
                    var trafficBehaviorConfig = TrafficBehaviorConfigReference.Config.Value.Data[i];

                    var leftExp = currentSumWeight;
                    var weight = trafficBehaviorConfig.Weight;
                    var rightExp = currentSumWeight + weight;

                    // Each profile covers the interval (running sum, running sum + weight]. With
                    // weights 1 and 3 and a roll of 2.5, the first interval (0,1] misses and the
                    // running sum becomes 1. The second interval (1,4] matches, so the second
                    // profile is chosen.
                    if (leftExp < randomWeightResult && randomWeightResult <= rightExp)
                    {
                        behaviorConfig = trafficBehaviorConfig;
                        break;
                    }
                    else
                    {
                        currentSumWeight += weight;
                    }
                }

                // Each field draws from [x, y) of the chosen profile, using the random state left
                // after the weighted pick.
                trafficBehaviorComponent = new TrafficBehaviorComponent()
                {
                    TailgateRate = random.NextFloat(behaviorConfig.TailgateRate.x, behaviorConfig.TailgateRate.y),
                    AccelerationRate = random.NextFloat(behaviorConfig.AccelerationRate.x, behaviorConfig.AccelerationRate.y),
                    SpeedingRate = random.NextFloat(behaviorConfig.SpeedingRate.x, behaviorConfig.SpeedingRate.y),
                    IdleInputDuration = random.NextFloat(behaviorConfig.IdleInputDuration.x, behaviorConfig.IdleInputDuration.y),
                    ApproachDistanceRate = random.NextFloat(behaviorConfig.ApproachDistanceRate.x, behaviorConfig.ApproachDistanceRate.y),
                    ApproachDistanceRateSoft = random.NextFloat(behaviorConfig.ApproachDistanceRateSoft.x, behaviorConfig.ApproachDistanceRateSoft.y),
                };

                // Entities without a lane-change component keep only the rolled behavior values.
                if (TrafficChangeLaneComponentLookup.TryGetComponent(entity, out var trafficChangeLaneComponent))
                {
                    trafficChangeLaneComponent.ForceChangeDuration = behaviorConfig.ChangeLaneDuration;
                    TrafficChangeLaneComponentLookup[entity] = trafficChangeLaneComponent;
                }
            }
        }
    }
}
