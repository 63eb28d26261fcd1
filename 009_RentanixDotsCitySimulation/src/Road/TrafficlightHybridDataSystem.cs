/*
 * Keeps a map from traffic light handler ids to their entities, refreshed on each update from
 * entities whose LightHandlerInitTag is enabled. Outside code uses this map to force a light into
 * a given state by id, or to release that override. The system starts disabled, and Initialize
 * must be called first to allocate the map. Forcing a state adds an override tag, writes the state
 * and enables the state-update tag, while releasing it removes the override and re-enables the
 * init tag.
 */
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Road
{
    [UpdateInGroup(typeof(BeginSimulationGroup))]
    public partial class TrafficLightHybridDataSystem : SystemBase
    {
        /// <summary>
        /// Allocated only in Initialize, with an initial capacity of 200, and holds one entity per
        /// id, so a later entity with the same id replaces the earlier one.
        /// </summary>
        private NativeHashMap<int, Entity> entityBinding;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();
            // Stays off until Initialize allocates the binding map, so OnUpdate never runs against
            // a map that was not created.
            Enabled = false;
        }

        [Preserve]
        protected override void OnDestroy()
        {
            base.OnDestroy();

            // The map exists only if Initialize ran, so disposing it without this check would
            // fail.
            if (entityBinding.IsCreated)
            {
                entityBinding.Dispose();
            }
        }

        [Preserve]
        protected override void OnUpdate()
        {
            // Since the init tag is enableable, only entities with it enabled are matched,
            // including those re-enabled by RemoveForceState.
            foreach (var (id, entity) in SystemAPI.Query<RefRO<LightHandlerID>>().WithEntityAccess().WithAll<LightHandlerInitTag>())
            {
                int eVal = id.ValueRO.Value;

                // Add throws on an existing key, so a repeated id overwrites the stored entity
                // instead.
                if (!entityBinding.ContainsKey(eVal))
                {
                    entityBinding.Add(eVal, entity);
                }
                else
                {
                    entityBinding[eVal] = entity;
                }
            }
        }

        public bool SetForceState(int id, LightState lightState)
        {
            // Returns false when the id was never bound or its entity has no
            // LightHandlerComponent.
            if (entityBinding.TryGetValue(id, out Entity entity))
            {
                if (EntityManager.HasComponent<LightHandlerComponent>(entity))
                {
                    if (!EntityManager.HasComponent<LightHandlerOverrideStateTag>(entity))
                    {
                        EntityManager.AddComponent<LightHandlerOverrideStateTag>(entity);
                    }

                    var lightHandlerComponent = EntityManager.GetComponentData<LightHandlerComponent>(entity);
                    lightHandlerComponent.State = lightState;
                    EntityManager.SetComponentData(entity, lightHandlerComponent);

                    // Enabling this tag makes TrafficLightHybridEventSystem report the forced
                    // state on its next update.
                    EntityManager.SetComponentEnabled<LightHandlerStateUpdateTag>(entity, true);
                    return true;
                }
            }

            return false;
        }

        public bool RemoveForceState(int id)
        {
            if (entityBinding.TryGetValue(id, out Entity entity))
            {
                if (EntityManager.HasComponent<LightHandlerOverrideStateTag>(entity))
                {
                    EntityManager.RemoveComponent<LightHandlerOverrideStateTag>(entity);
                    // Re-enabling the init tag puts the entity back into this system's binding
                    // query, and the method returns false when no override was present.
                    EntityManager.SetComponentEnabled<LightHandlerInitTag>(entity, true);
                    return true;
                }
            }

            return false;
        }

        public void Initialize()
        {
            entityBinding = new NativeHashMap<int, Entity>(200, Allocator.Persistent);
            Enabled = true;
        }
    }
}
