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
    /// Moves the wagons of a running train: each wagon (TrafficWagonComponent) follows the car ahead of it
    /// (TrainComponent.NextEntity), turned toward it and kept the train's WagonOffset behind it between their
    /// bounds (behind the way it faces if the wagon is not behind it); a wagon with a rigidbody is moved through it.
    /// </summary>
    [UpdateInGroup(typeof(TrafficFixedUpdateGroup))]
    [UpdateAfter(typeof(TrafficProcessMovementDataSystem))]
    [DisableAutoCreation]
    public partial class TrainWagonFollowSystem : SystemBase
    {
        protected override void OnCreate()
        {
            base.OnCreate();
            RequireForUpdate<TrafficWagonComponent>();
        }

        protected override void OnUpdate()
        {
            // A train's buffer lists its wagons front to back, so each follows a car already moved.
            foreach (var (wagons, train) in SystemAPI.Query<DynamicBuffer<TrafficWagonElement>>().WithAll<TrainDataComponent>().WithNone<TrainWagonInitTag, TrainWagonMonoInitTag>().WithEntityAccess())
            {
                var offset = EntityManager.GetComponentData<TrainDataComponent>(train).WagonOffset;

                foreach (var wagon in wagons.AsNativeArray().ToArray())
                {
                    var ahead = EntityManager.GetComponentData<TrainComponent>(wagon.Entity).NextEntity;
                    var aheadTransform = EntityManager.GetComponentData<LocalTransform>(ahead);
                    var transform = EntityManager.GetComponentData<LocalTransform>(wagon.Entity);
                    var direction = math.normalizesafe(aheadTransform.Position - transform.Position);

                    // A wagon not behind the car ahead is put behind it, the way it faces.
                    if (math.dot(direction, aheadTransform.Forward()) <= 0)
                    {
                        direction = aheadTransform.Forward();
                    }

                    transform.Position = aheadTransform.Position - direction * (HalfLength(ahead) + offset + HalfLength(wagon.Entity));
                    transform.Rotation = quaternion.LookRotationSafe(direction, math.up());
                    EntityManager.SetComponentData(wagon.Entity, transform);

                    if (EntityManager.HasComponent<Rigidbody>(wagon.Entity))
                    {
                        EntityManager.GetComponentObject<Rigidbody>(wagon.Entity).Move(transform.Position, transform.Rotation);
                    }
                }
            }
        }

        private float HalfLength(Entity entity)
        {
            return EntityManager.HasComponent<BoundsComponent>(entity) ? EntityManager.GetComponentData<BoundsComponent>(entity).Extents.z : 0;
        }
    }
}
