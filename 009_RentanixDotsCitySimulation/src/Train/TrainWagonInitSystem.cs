/*
 * Lines up a new train's wagons once, on the main thread. For each train that carries either init
 * tag, it treats the train's transform as the car ahead and walks the wagon buffer in order. Each
 * wagon goes straight behind the previous car along that car's forward axis and copies its
 * rotation, and any Rigidbody on the train or a wagon is moved to match. Once all trains are
 * placed, both init tags are removed from every matched entity, so a train is processed again only
 * if a tag is added anew.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Train
{
    /// <summary>
    /// Places the wagons of a new train (TrainWagonInitTag, TrainWagonMonoInitTag) in line behind
    /// it: each wagon behind the car ahead, WagonOffset metres between their bounds, facing the same
    /// way; a train car with a rigidbody has its body put there too.
    /// </summary>
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    [DisableAutoCreation]
    public partial class TrainWagonInitSystem : SystemBase
    {
        private EntityQuery trainQuery;

        protected override void OnCreate()
        {
            base.OnCreate();
            trainQuery = new EntityQueryBuilder(Allocator.Temp).WithAll<TrafficWagonElement, TrainDataComponent, LocalTransform>().WithAny<TrainWagonInitTag, TrainWagonMonoInitTag>().Build(this);
            // The system skips updates while no train is waiting for init.
            RequireForUpdate(trainQuery);
        }

        protected override void OnUpdate()
        {
            var trains = trainQuery.ToEntityArray(Allocator.Temp);

            foreach (var train in trains)
            {
                var offset = EntityManager.GetComponentData<TrainDataComponent>(train).WagonOffset;
                var ahead = EntityManager.GetComponentData<LocalTransform>(train);
                var aheadLength = HalfLength(train);
                var wagons = EntityManager.GetBuffer<TrafficWagonElement>(train).AsNativeArray();

                if (EntityManager.HasComponent<Rigidbody>(train))
                {
                    EntityManager.GetComponentObject<Rigidbody>(train).transform.SetPositionAndRotation(ahead.Position, ahead.Rotation);
                }

                foreach (var wagon in wagons)
                {
                    var length = HalfLength(wagon.Entity);
                    // The distance between centres is half the car ahead, plus the offset, plus
                    // half this wagon. For example, a train half-length of 6, an offset of 1 and a
                    // wagon half-length of 5 put the wagon centre 12 metres behind the train
                    // centre.
                    var position = ahead.Position - math.mul(ahead.Rotation, math.forward()) * (aheadLength + offset + length);
                    var transform = EntityManager.GetComponentData<LocalTransform>(wagon.Entity);
                    transform.Position = position;
                    transform.Rotation = ahead.Rotation;
                    EntityManager.SetComponentData(wagon.Entity, transform);

                    if (EntityManager.HasComponent<Rigidbody>(wagon.Entity))
                    {
                        EntityManager.GetComponentObject<Rigidbody>(wagon.Entity).transform.SetPositionAndRotation(position, ahead.Rotation);
                    }

                    // The placed wagon becomes the reference for the next one, so each wagon
                    // chains off the one before it, not off the train.
                    ahead = transform;
                    aheadLength = length;
                }
            }

            // The tags are removed by query after the loop, once no buffer or array views are
            // being read.
            EntityManager.RemoveComponent<TrainWagonInitTag>(trainQuery);
            EntityManager.RemoveComponent<TrainWagonMonoInitTag>(trainQuery);
        }

        private float HalfLength(Entity entity)
        {
            // Extents.z is used as half the length; an entity without BoundsComponent counts as
            // zero length.
            return EntityManager.HasComponent<BoundsComponent>(entity) ? EntityManager.GetComponentData<BoundsComponent>(entity).Extents.z : 0;
        }
    }
}
