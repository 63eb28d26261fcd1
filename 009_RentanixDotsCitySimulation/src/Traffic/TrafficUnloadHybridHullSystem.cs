using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// Gives the hull of a pooled or culled car back to the pool, and asks for a hull again
    /// (CarLoadHullTag, taken by TrafficInitializeHybridHullSystem) once the car is back in use.
    /// </summary>
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [DisableAutoCreation]
    public partial class TrafficUnloadHybridHullSystem : SystemBase
    {
        private TrafficCarPoolGlobal trafficPoolGlobal;
        private readonly List<(Entity, Transform, int)> unloadList = new List<(Entity, Transform, int)>();
        private readonly HashSet<Entity> unloaded = new HashSet<Entity>();

        protected override void OnCreate()
        {
            base.OnCreate();
            Enabled = false;
        }

        protected override void OnUpdate()
        {
            foreach (var (hull, carModel, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<Transform>, CarModelComponent>()
                .WithPresent<CarLoadHullTag>().WithAny<PooledEventTag, CulledEventTag>().WithEntityAccess())
            {
                unloadList.Add((entity, hull.Value, carModel.Value));
            }

            // A car that gave its hull back asks for one again once it is neither pooled nor culled.
            unloaded.RemoveWhere(entity =>
            {
                if (!EntityManager.Exists(entity))
                {
                    return true;
                }

                if (IsOn<PooledEventTag>(entity) || IsOn<CulledEventTag>(entity))
                {
                    return false;
                }

                EntityManager.SetComponentEnabled<CarLoadHullTag>(entity, true);
                return true;
            });

            foreach (var (entity, hull, model) in unloadList)
            {
                var entityType = EntityManager.GetComponentData<CarLoadHullTag>(entity).TrafficEntityType;
                // The hull's adapters too: the mono sync would otherwise drive the hull from this car as well as from its next one.
                EntityManager.RemoveComponent(entity, new ComponentTypeSet(typeof(Transform), typeof(CarEntityAdapter), typeof(PhysicsHybridEntityAdapter), typeof(Rigidbody)));

                if (EntityManager.HasComponent<CopyTransformToGameObject>(entity))
                {
                    EntityManager.SetComponentEnabled<CopyTransformToGameObject>(entity, false);
                }

                trafficPoolGlobal.ReturnCarGo(entityType, model, hull.gameObject);
                unloaded.Add(entity);
            }

            unloadList.Clear();
        }

        private bool IsOn<T>(Entity entity) where T : unmanaged, IComponentData, IEnableableComponent
        {
            return EntityManager.HasComponent<T>(entity) && EntityManager.IsComponentEnabled<T>(entity);
        }

        public void Initialize(TrafficCarPoolGlobal trafficPoolGlobal)
        {
            this.trafficPoolGlobal = trafficPoolGlobal;
            Enabled = true;
        }
    }
}
