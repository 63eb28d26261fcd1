/*
 * Bakes the runtime traffic-light handlers for every crossroad that has LightCrossroadBakingData
 * and a SegmentComponent. Each update resets a running crossroad counter and then walks the
 * crossroads in query order. For each handler of a crossroad it records a LightHandlerID when the
 * crossroad has a nonzero UniqueID, adds init and state-update tags, and adds a buffer of light
 * states. When road streaming is enabled it also adds a SceneSection, and it adds a
 * LightHandlerComponent that carries the crossroad index and the total cycle length. All
 * structural changes go into one command buffer, which is played back after the loop.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Level.Streaming;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Scenes;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [UpdateAfter(typeof(TrafficSectionConversionSystem))]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    [WorldSystemFilter(WorldSystemFilterFlags.Baking | WorldSystemFilterFlags.BakingSystem)]
    [RequireMatchingQueriesForUpdate]
    public partial class TrafficLightConversionSystem : SimpleSystemBase
    {
        /// <summary>
        /// Running crossroad number. It is reset on create, on destroy and at the start of every
        /// update, so each bake numbers crossroads from 0 in query order.
        /// </summary>
        private int globalCrossroadIndex;

        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // InitializeLightForLanes reads RoadSceneData with GetSingleton, so the system only
            // updates once that singleton exists.
            RequireForUpdate<RoadSceneData>();
            Dispose();
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnDestroy()
        {
            base.OnDestroy();
            Dispose();
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            Dispose();
            InitializeLightForLanes();
        }

        private void Dispose()
        {
            globalCrossroadIndex = 0;
        }

        private void InitializeLightForLanes()
        {
            // Adding components while SystemAPI.Query is iterating would be a structural change,
            // so every change is recorded here and applied after the loop.
            var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.TempJob);
            var roadSceneData = SystemAPI.GetSingleton<RoadSceneData>();
            var roadStreamingConfigReference = SystemAPI.GetSingleton<RoadStreamingConfigReference>();

            foreach (var (crossRoadBakingData, segmentComponent, entity) in SystemAPI.Query<LightCrossroadBakingData, SegmentComponent>().WithEntityAccess())
            {
                Unity.Collections.NativeArray<TrafficLightHandlerTempData> lightNodeHandlers = crossRoadBakingData.LightHandlerEntities;
                var currentBakedIndex = 0;

                // A zero UniqueID skips ID assignment entirely. Otherwise the ID is UniqueID plus
                // the handler's index, for example 1000 plus handler index 2 gives 1002.
                if (crossRoadBakingData.UniqueID != 0)
                {
                    for (int i = 0; i < lightNodeHandlers.Length; i++)
                    {
                        TrafficLightHandlerTempData data = lightNodeHandlers[i];
                        var parent = data.Entity;
                        var initializedEntity = EntityManager.GetEntity(parent);
                        int handlerIndex = data.HandlerIndex;
                        var id = crossRoadBakingData.UniqueID + handlerIndex;

                        ecb.AddComponent<LightHandlerID>(initializedEntity, new LightHandlerID
                        {
                            Value = id
                        });
                    }
                }

                // This second pass over the same handlers builds the light-state data. It runs
                // whether or not IDs were assigned.
                for (int lightHandlerID = 0; lightHandlerID < lightNodeHandlers.Length; lightHandlerID++)
                {
                    TrafficLightHandlerTempData trafficLightBakingData = lightNodeHandlers[lightHandlerID];
                    var lightHandlerEntity = trafficLightBakingData.Entity;
                    var initializedEntity = EntityManager.GetEntity(lightHandlerEntity);
                    // Every handler starts Green, whatever state comes first in its buffer.
                    var startingLightState = LightState.Green;
                    ecb.AddComponent<LightHandlerInitTag>(initializedEntity);
                    ecb.AddComponent<LightHandlerStateUpdateTag>(initializedEntity);
                    // A buffer added through the command buffer keeps the elements written to it
                    // and applies them on playback.
                    DynamicBuffer<LightHandlerStateElement> lightStates = ecb.AddBuffer<LightHandlerStateElement>(initializedEntity);

                    // Tags the handler with the road scene's hash and its segment's section index,
                    // so it loads with that segment's section.
                    if (roadStreamingConfigReference.Config.Value.StreamingIsEnabled)
                    {
                        ecb.AddSharedComponent<SceneSection>(initializedEntity, new SceneSection
                        {
                            SceneGUID = roadSceneData.Hash128,
                            Section = segmentComponent.SectionIndex
                        });
                    }

                    // LightStates is one flat array shared by all handlers of the crossroad, and
                    // each handler takes the next LightStateCount entries. For example, with
                    // counts 3 and 2, handler 0 reads entries 0 to 2 and handler 1 reads entries 3
                    // to 4.
                    var startLightStateIndex = currentBakedIndex;
                    var endLightStateIndex = startLightStateIndex + trafficLightBakingData.LightStateCount;

                    // Initialize the dynamic buffer to be the size of how many light states there are
                    lightStates.EnsureCapacity(trafficLightBakingData.LightStateCount);
                    var lightCycleDuration = 0f;

                    for (int lightStateIndex = startLightStateIndex; lightStateIndex < endLightStateIndex; ++lightStateIndex)
                    {
                        LightHandlerStateElement trafficLightState = new();
                        trafficLightState.LightState = crossRoadBakingData.LightStates[lightStateIndex].LightState;
                        trafficLightState.Duration = crossRoadBakingData.LightStates[lightStateIndex].Duration;

                        lightStates.Add(trafficLightState);
                        // The cycle length is the sum of the state durations, so durations of 10,
                        // 3 and 12 give 25.
                        lightCycleDuration += crossRoadBakingData.LightStates[lightStateIndex].Duration;
                    }

                    // Every handler of one crossroad gets the same CrossRoadIndex.
                    ecb.AddComponent(initializedEntity, new LightHandlerComponent
                    {
                        CrossRoadIndex = globalCrossroadIndex,
                        State = startingLightState,
                        CycleDuration = lightCycleDuration
                    });

                    currentBakedIndex += trafficLightBakingData.LightStateCount;
                }

                // The counter advances once per crossroad, after all of its handlers are done.
                globalCrossroadIndex++;
            }

            // Playback applies all recorded IDs, tags, buffers, sections and components in one
            // step.
            ecb.Playback(EntityManager);
            ecb.Dispose();
        }
    }
}
