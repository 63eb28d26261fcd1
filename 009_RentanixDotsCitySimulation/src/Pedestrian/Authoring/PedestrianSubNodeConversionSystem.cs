/*
 * Runs first in baking, before traffic sections are converted, and handles pedestrian sub-node
 * entities. It counts each sub-node into the road stat total and resolves the target of the
 * sub-node's first connection. When a sub-node is the last of a two-way chain, it redirects the
 * target node's connection from the source node to that sub-node. Buffer edits are made directly
 * on the EntityManager, and state components are added through a command buffer.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [RequireMatchingQueriesForUpdate]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup), OrderFirst = true)]
    [UpdateBefore(typeof(TrafficSectionConversionSystem))]
    public partial class PedestrianSubNodeConversionSystem : SystemBase
    {
        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var ecb = new EntityCommandBuffer(Allocator.Temp);

            var statEntity = SystemAPI.GetSingletonEntity<RoadStatConfig>();
            var roadStat = SystemAPI.GetSingleton<RoadStatConfig>();
            var spawnConfig = SystemAPI.GetSingleton<CitySpawnConfigReference>();

            foreach (var (baking, entity) in SystemAPI.Query<PedestrianSubNodeBakingData>().WithEntityAccess())
            {
                roadStat.PedestrianNodeTotal++;

                // For a two-way chain, the target node's link that pointed back at the source node
                // now points at its last sub-node instead.
                if (baking.Last && !baking.Oneway)
                {
                    var targetEntity = EntityManager.GetEntity(baking.TargetEntity);
                    var buffer = EntityManager.GetBuffer<NodeConnectionDataElement>(targetEntity);

                    for (int i = 0; i < buffer.Length; i++)
                    {
                        // The break means only the first matching connection is redirected.
                        if (EntityManager.GetEntity(buffer[i].ConnectedEntity) == baking.SourceEntity)
                        {
                            var nodeConnectionData = buffer[i];
                            nodeConnectionData.ConnectedEntity = entity;
                            buffer[i] = nodeConnectionData;
                            break;
                        }
                    }
                }

                var connectionBuffer = EntityManager.GetBuffer<NodeConnectionDataElement>(entity);
                // Only element 0 is resolved, and the buffer must not be empty.
                var nodeConnectionData2 = connectionBuffer[0];
                nodeConnectionData2.ConnectedEntity = EntityManager.GetEntity(nodeConnectionData2.ConnectedEntity);
                connectionBuffer[0] = nodeConnectionData2;

                var componentSet = spawnConfig.Config.Value.PedestrianNodeStateList.GetComponentSet();
                ecb.AddComponent(entity, componentSet);
            }

            ecb.Playback(EntityManager);
            ecb.Dispose();

            // The incremented copy is saved only here, after playback.
            EntityManager.SetComponentData(statEntity, roadStat);
        }
    }
}
