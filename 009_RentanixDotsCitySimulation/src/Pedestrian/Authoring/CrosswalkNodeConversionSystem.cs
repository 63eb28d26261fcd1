/*
 * During baking, this runs after the traffic node conversion and gives each entity with crosswalk
 * baking data a buffer of global path indices, translated from the stored path instance ids
 * through the traffic system's map. It first completes that system's pending work, then queues the
 * buffer additions in a temporary command buffer that is played back once the loop ends.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Unity.Physics;

using UnityEngine;
using UnityEngine.Scripting;

using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road.Authoring;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [RequireMatchingQueriesForUpdate]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateAfter(typeof(TrafficNodeConversionSystem))]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class CrosswalkNodeConversionSystem : SimpleSystemBase
    {
        private TrafficNodeConversionSystem trafficNodeConversionSystem;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            trafficNodeConversionSystem = World.GetOrCreateSystemManaged<TrafficNodeConversionSystem>();
        }

        [Preserve]
        protected override void OnUpdate()
        {
            var trafficNodeBakerDependency = trafficNodeConversionSystem.GetDependency();
            // Completing here makes the map lookups in the loop wait until the traffic system's
            // jobs have finished.
            trafficNodeBakerDependency.Complete();

            // Adding buffers is a structural change, so it is deferred until the query iteration
            // is over.
            var buffer = new EntityCommandBuffer(Allocator.Temp);

            foreach (var (data, entity) in SystemAPI.Query<PedestrianCrosswalkNodeBakingData>().WithEntityAccess())
            {
                var newEntity = EntityManager.GetEntity(entity);
                var dynamicBuffer = buffer.AddBuffer<NodeCrosswalkRelatedPathElement>(newEntity);

                var paths = data.Paths;

                for (int i = 0; i < paths.Length; i++)
                {
                    var path = paths[i];

                    // Zero ids are skipped, so paths {5, 0, 7} yield only two elements.
                    if (path != 0)
                    {
                        dynamicBuffer.Add(new NodeCrosswalkRelatedPathElement() { PathIndex = trafficNodeConversionSystem.InstanceIdToGlobalIndexPathMap[path] });
                    }
                }
            }

            // Playback applies every queued buffer, and disposing then frees the temporary
            // allocation.
            buffer.Playback(EntityManager);
            buffer.Dispose();
        }
    }
}
