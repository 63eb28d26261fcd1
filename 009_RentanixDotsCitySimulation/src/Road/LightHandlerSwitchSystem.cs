/*
 * Advances light handlers on the world's elapsed time. Each update first binds light frames to
 * handlers, playing back the command buffer before any handler is stepped. Then each handler's
 * StateIndex and NextSwitchTime move on through its phase buffer. The update tag is only ever
 * enabled here, never disabled, and the system is not created automatically with a world.
 */
using Rentanix.Gameplay.Road;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Steps every light handler through its phases, each for its duration, and marks a changed
    /// state with LightHandlerStateUpdateTag; a new or released handler (LightHandlerInitTag)
    /// starts its current phase now, and handlers whose state is forced are left alone. Traffic
    /// light frames waiting for a handler's ID are given that handler.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    [BurstCompile]
    [DisableAutoCreation]
    public partial struct LightHandlerSwitchSystem : ISystem
    {
        /// <summary>
        /// Frames with an ID that are not yet linked to a handler; used only to skip the handler
        /// search when there are none.
        /// </summary>
        private EntityQuery unboundFrameQuery;

        public void OnCreate(ref SystemState state)
        {
            unboundFrameQuery = SystemAPI.QueryBuilder()
                .WithAll<LightFrameData, LightHandlerID>()
                .WithNone<LightFrameHandlerEntityComponent>()
                .Build();
        }

        public void OnUpdate(ref SystemState state)
        {
            float time = (float)state.WorldUnmanaged.Time.ElapsedTime;
            BindFrames(ref state);

            // WithPresent lets handlers whose tags are disabled still match, since the loop reads
            // and sets those enabled bits.
            foreach (var (handlerRW, phases, initTagRW, updateTagRW) in SystemAPI.Query<RefRW<LightHandlerComponent>, DynamicBuffer<LightHandlerStateElement>, EnabledRefRW<LightHandlerInitTag>, EnabledRefRW<LightHandlerStateUpdateTag>>().WithPresent<LightHandlerInitTag>().WithPresent<LightHandlerStateUpdateTag>().WithNone<LightHandlerOverrideStateTag>())
            {
                ref var handler = ref handlerRW.ValueRW;

                // A handler with no phases is skipped, which also keeps the modulo below from
                // dividing by zero.
                if (phases.Length == 0)
                {
                    continue;
                }

                var previousState = handler.State;

                if (initTagRW.ValueRO)
                {
                    initTagRW.ValueRW = false;
                    // An index past the end wraps round: index 5 with 3 phases becomes 2.
                    handler.StateIndex %= phases.Length;
                    handler.NextSwitchTime = time + phases[handler.StateIndex].Duration;
                }

                // Catches up on every phase that ended since the last update, adding each duration
                // to the previous switch time rather than to now, so timing does not drift. With
                // durations 10, 3 and 10, index 0 switching at 10 and time 14, index 1 runs until
                // 13, then index 2 until 23.
                while (time >= handler.NextSwitchTime)
                {
                    handler.StateIndex = (handler.StateIndex + 1) % phases.Length;
                    handler.NextSwitchTime += phases[handler.StateIndex].Duration;
                }

                handler.State = phases[handler.StateIndex].LightState;

                if (handler.State != previousState)
                {
                    updateTagRW.ValueRW = true;
                }
            }
        }

        /// <summary>
        /// Frames whose handler is gone wait again, and waiting frames get the handler of their ID.
        /// </summary>
        private void BindFrames(ref SystemState state)
        {
            var entityManager = state.EntityManager;
            var commandBuffer = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

            foreach (var (handler, frame) in SystemAPI.Query<RefRO<LightFrameHandlerEntityComponent>>().WithAll<LightHandlerID>().WithEntityAccess())
            {
                // Removals only take effect at playback, so a frame that loses its link here can
                // only be bound again on a later update.
                if (!entityManager.Exists(handler.ValueRO.RelatedEntityHandler))
                {
                    commandBuffer.RemoveComponent<LightFrameHandlerEntityComponent>(frame);
                }
            }

            if (!unboundFrameQuery.IsEmpty)
            {
                // Every handler is compared with every waiting frame, and a frame gets the handler
                // whose ID value matches its own.
                foreach (var (handlerId, handler) in SystemAPI.Query<RefRO<LightHandlerID>>().WithAll<LightHandlerComponent>().WithEntityAccess())
                {
                    foreach (var (frameId, frame) in SystemAPI.Query<RefRO<LightHandlerID>>().WithAll<LightFrameData>().WithNone<LightFrameHandlerEntityComponent>().WithEntityAccess())
                    {
                        if (frameId.ValueRO.Value == handlerId.ValueRO.Value)
                        {
                            commandBuffer.AddComponent(frame, new LightFrameHandlerEntityComponent { RelatedEntityHandler = handler });
                        }
                    }
                }
            }

            commandBuffer.Playback(entityManager);
            commandBuffer.Dispose();
        }
    }
}
