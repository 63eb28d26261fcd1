/*
 * Links a train's GameObject to its ECS entity. Update finds the entity whose Rigidbody component
 * is this GameObject's rigidbody and watches it for TrafficPublicIdleComponent. On the first frame
 * that component appears, it pushes DepartureTime to float.MaxValue so that
 * TrafficPublicStationSystem keeps the train stopped, then calls ProcessEnteredStation. A subclass
 * calls StartStation to set DepartureTime to zero, which lets that system release the train on its
 * next update.
 */
namespace Rentanix.DotsCity.Simulation.Train
{
    using Rentanix.DotsCity.Simulation.TrafficPublic;
    using Unity.Collections;
    using Unity.Entities;
    using UnityEngine;

    /// <summary>
    /// A train's behaviour, on the GameObject of its locomotive's rigidbody: when the train stops at
    /// a station (TrafficPublicStationSystem) it is held there and ProcessEnteredStation is called;
    /// StartStation lets it leave.
    /// </summary>
    public abstract class TrainBehaviourBase : MonoBehaviour
    {
        private Entity trainEntity;
        /// <summary>
        /// Holds the previous frame's stop state, so ProcessEnteredStation runs once per arrival,
        /// not once per frame.
        /// </summary>
        private bool atStation;

        protected abstract void ProcessEnteredStation();

        protected void StartStation()
        {
            SetDepartureTime(0);
        }

        protected virtual void Update()
        {
            var world = World.DefaultGameObjectInjectionWorld;

            if (world == null)
            {
                return;
            }

            var entityManager = world.EntityManager;

            // The search runs again whenever the cached entity no longer exists, including before
            // the first find, while it is still Entity.Null. Each search builds a query and scans
            // every train.
            if (!entityManager.Exists(trainEntity))
            {
                trainEntity = FindTrain(entityManager);
            }

            var stopped = trainEntity != Entity.Null && entityManager.HasComponent<TrafficPublicIdleComponent>(trainEntity);

            if (stopped && !atStation)
            {
                SetDepartureTime(float.MaxValue);
                ProcessEnteredStation();
            }

            atStation = stopped;
        }

        private Entity FindTrain(EntityManager entityManager)
        {
            var rigidbody = GetComponent<Rigidbody>();
            // Matching compares Rigidbody object references, so only a train entity that carries
            // this exact rigidbody as a managed component is found.
            var trains = entityManager.CreateEntityQuery(ComponentType.ReadOnly<TrainParentTag>(), ComponentType.ReadOnly<Rigidbody>()).ToEntityArray(Allocator.Temp);

            foreach (var train in trains)
            {
                if (rigidbody != null && entityManager.GetComponentObject<Rigidbody>(train) == rigidbody)
                {
                    return train;
                }
            }

            return Entity.Null;
        }

        private void SetDepartureTime(float time)
        {
            // Does nothing when no entity was found or the train is no longer held at a station.
            var entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;

            if (entityManager.Exists(trainEntity) && entityManager.HasComponent<TrafficPublicIdleComponent>(trainEntity))
            {
                var stationIdle = entityManager.GetComponentData<TrafficPublicIdleComponent>(trainEntity);
                stationIdle.DepartureTime = time;
                entityManager.SetComponentData(trainEntity, stationIdle);
            }
        }
    }
}
