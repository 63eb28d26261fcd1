/*
 * Drives light triggers from a snapshot of all cars taken at the start of each update: the entity,
 * TrafficDestinationComponent and LocalTransform of every entity with both, in arrays that share
 * indexes. A trigger's enabled tag means a car is bound. A bound trigger checks only that car and
 * an unbound one searches for a new car, so a trigger never releases and binds in the same update.
 * Light states are written straight into LightHandlerComponent through a lookup, and the update
 * tag is enabled on each light written.
 */
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Road
{
    /// <summary>
    /// Runs the light triggers of lane nodes: the first car heading for the lane within the trigger
    /// distance is bound to it (LightTriggerBinding) and turns the source light green and the
    /// related lights red; once the car heads elsewhere (it has passed the node) or is gone, the
    /// lights go back and the trigger waits for the next car.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    [UpdateAfter(typeof(LightHandlerSwitchSystem))]
    public partial struct LightTriggerSystem : ISystem
    {
        public void OnCreate(ref SystemState state)
        {
            state.RequireForUpdate<LightTrigger>();
        }

        public void OnUpdate(ref SystemState state)
        {
            var cars = SystemAPI.QueryBuilder().WithAll<TrafficDestinationComponent, LocalTransform>().Build();
            var carEntities = cars.ToEntityArray(Allocator.Temp);
            var destinations = cars.ToComponentDataArray<TrafficDestinationComponent>(Allocator.Temp);
            var positions = cars.ToComponentDataArray<LocalTransform>(Allocator.Temp);
            var lights = SystemAPI.GetComponentLookup<LightHandlerComponent>();
            var updateTags = SystemAPI.GetComponentLookup<LightHandlerStateUpdateTag>();

            // WithPresent keeps triggers with a disabled tag in the query; lane is the trigger's
            // own entity, the value a car's DestinationNode holds.
            foreach (var (triggerRW, bindingRW, enabledRW, related, transform, lane) in SystemAPI.Query<RefRW<LightTrigger>, RefRW<LightTriggerBinding>, EnabledRefRW<LightTriggerEnabledTag>, DynamicBuffer<LightTriggerRelatedEntity>, RefRO<LocalTransform>>().WithPresent<LightTriggerEnabledTag>().WithEntityAccess())
            {
                ref var trigger = ref triggerRW.ValueRW;
                ref var binding = ref bindingRW.ValueRW;
                // Set on every pass, whether or not a car is found.
                trigger.Initialized = true;

                if (enabledRW.ValueRO)
                {
                    var heading = false;

                    // The whole snapshot is scanned; if the bound car no longer exists or heads
                    // for another node, nothing matches and the trigger is released.
                    for (int i = 0; i < carEntities.Length; i++)
                    {
                        heading |= carEntities[i] == binding.TriggerEntity && destinations[i].DestinationNode == lane;
                    }

                    if (heading)
                    {
                        continue;
                    }

                    trigger.Passed = true;
                    binding.TriggerEntity = Entity.Null;
                    enabledRW.ValueRW = false;
                    Switch(ref lights, ref updateTags, trigger.SourceLightEntity, related, LightState.Red, LightState.Green);
                    continue;
                }

                for (int i = 0; i < carEntities.Length; i++)
                {
                    // The first car in snapshot order that heads here and is close enough wins.
                    // Squared distances are compared: with TriggerDistanceSQ 100, a car 8 away
                    // (64) binds and one 11 away (121) does not.
                    if (destinations[i].DestinationNode == lane && math.distancesq(positions[i].Position, transform.ValueRO.Position) <= trigger.TriggerDistanceSQ)
                    {
                        trigger.Passed = false;
                        binding.TriggerEntity = carEntities[i];
                        enabledRW.ValueRW = true;
                        Switch(ref lights, ref updateTags, trigger.SourceLightEntity, related, LightState.Green, LightState.Red);
                        break;
                    }
                }
            }
        }

        private static void Switch(ref ComponentLookup<LightHandlerComponent> lights, ref ComponentLookup<LightHandlerStateUpdateTag> updateTags, Entity source, DynamicBuffer<LightTriggerRelatedEntity> related, LightState sourceState, LightState relatedState)
        {
            SetState(ref lights, ref updateTags, source, sourceState);

            for (int i = 0; i < related.Length; i++)
            {
                SetState(ref lights, ref updateTags, related[i].LightEntity, relatedState);
            }
        }

        private static void SetState(ref ComponentLookup<LightHandlerComponent> lights, ref ComponentLookup<LightHandlerStateUpdateTag> updateTags, Entity light, LightState lightState)
        {
            // SetState returns a new value that is written back, and the update tag is enabled
            // even when the state was already the same.
            lights[light] = lights[light].SetState(lightState);
            updateTags.SetComponentEnabled(light, true);
        }
    }
}
