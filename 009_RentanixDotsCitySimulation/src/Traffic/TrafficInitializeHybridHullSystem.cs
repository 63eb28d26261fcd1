/*
 * Each update, this system attaches pooled car GameObjects to newly spawned traffic entities that
 * are flagged as needing a hybrid hull and are not wagons. It clears each entity's load tag,
 * fetches a GameObject for the entity type and model, and hands the entity to any
 * IVehicleEntityRef on it. The transform and any adapter found are staged in lists and attached as
 * managed components only after the query loop, since structural changes are not allowed while a
 * query is being iterated. The system stays disabled until Initialize supplies the pool.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class TrafficInitializeHybridHullSystem : BeginSimulationSystemBase
    {
        /// <summary>
        /// Null until Initialize runs, which is why OnCreate leaves the system disabled.
        /// </summary>
        private TrafficCarPoolGlobal trafficPoolGlobal;
        /// <summary>
        /// These staging lists hold entity–object pairs during the query loop and are cleared at
        /// the end of every update.
        /// </summary>
        private List<(Entity, UnityEngine.Transform)> initList = new List<(Entity, UnityEngine.Transform)>();
        private List<(Entity, CarEntityAdapter)> adapterList = new List<(Entity, CarEntityAdapter)>();
        private List<(Entity, PhysicsHybridEntityAdapter)> rbList = new List<(Entity, PhysicsHybridEntityAdapter)>();

        protected override void OnCreate()
        {
            base.OnCreate();
            Enabled = false;
        }

        protected override void OnUpdate()
        {
            var commandBuffer = GetCommandBuffer();

            foreach (var (hullType, model, entity) in SystemAPI.Query<CarLoadHullTag, CarModelComponent>().WithAll<CarLoadHullTag>().WithNone<TrafficWagonComponent>().WithEntityAccess())
            {
                // Because this goes through the command buffer, the tag stays enabled for the rest
                // of this pass and is cleared when the buffer plays back.
                commandBuffer.SetComponentEnabled<CarLoadHullTag>(entity, false);

                var carGo = trafficPoolGlobal.GetCarGo(hullType.TrafficEntityType, model.Value);

                // Unity's bool conversion treats destroyed objects as null too. The tag is already
                // queued off, so a missing model is not retried.
                if (!carGo)
                {
                    Debug.Log($"TrafficInitializeHybridHullSystem. Hybrid hull type '{hullType.TrafficEntityType}' Model '{model.Value}' not found.");
                    continue;
                }

                initList.Add((entity, carGo.transform));

                var vehicleEntityRef = carGo.GetComponent<IVehicleEntityRef>();

                if (vehicleEntityRef != null)
                {
                    vehicleEntityRef.Initialize(entity);
                }

                // Non-mono-physics hulls follow the entity by copying its transform onto the
                // GameObject. Mono-physics hulls instead keep their adapter, and for the physics
                // adapter also its Rigidbody, on the entity.
                if (hullType.TrafficEntityType != EntityType.HybridEntityMonoPhysics)
                {
                    commandBuffer.SetComponentEnabled<CopyTransformToGameObject>(entity, true);
                }
                else if (vehicleEntityRef != null && vehicleEntityRef is CarEntityAdapter)
                {
                    var carEntityAdapter = vehicleEntityRef as CarEntityAdapter;
                    adapterList.Add((entity, carEntityAdapter));
                }
                else if (vehicleEntityRef is PhysicsHybridEntityAdapter)
                {
                    var entityAdapter = vehicleEntityRef as PhysicsHybridEntityAdapter;
                    rbList.Add((entity, entityAdapter));

                    // The physics state is forced visible right away only when culling is off for
                    // this adapter.
                    if (entityAdapter.CullPhysics == false)
                    {
                        entityAdapter.SetPhysicsState(CullState.Visible);
                    }
                }
                else
                {
                    Debug.Log($"TrafficInitializeHybridHullSystem. HybridEntityMonoPhysics Model '{model.Value}' 'CarEntityAdapter' component not found.");
                }
            }

            for (int i = 0; i < initList.Count; i++)
            {
                EntityManager.AddComponentObject(initList[i].Item1, initList[i].Item2);
            }

            for (int i = 0; i < adapterList.Count; i++)
            {
                EntityManager.AddComponentObject(adapterList[i].Item1, adapterList[i].Item2);
            }

            for (int i = 0; i < rbList.Count; i++)
            {
                EntityManager.AddComponentObject(rbList[i].Item1, rbList[i].Item2);
                EntityManager.AddComponentObject(rbList[i].Item1, rbList[i].Item2.GetComponent<Rigidbody>());
            }

            initList.Clear();
            adapterList.Clear();
            rbList.Clear();

            AddCommandBufferForProducer();
        }

        /// <summary>
        /// This must be called before the system can run, because it sets the pool and enables the
        /// system.
        /// </summary>
        public void Initialize(TrafficCarPoolGlobal trafficPoolGlobal)
        {
            this.trafficPoolGlobal = trafficPoolGlobal;
            Enabled = true;
        }
    }
}
