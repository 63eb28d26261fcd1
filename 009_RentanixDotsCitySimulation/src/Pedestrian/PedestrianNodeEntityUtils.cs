/*
 * Maintains and queries a weighted two-way graph of pedestrian nodes. Each node's
 * NodeConnectionDataElement buffer lists its neighbours with a running cumulative SumWeight, and
 * its NodeSettingsComponent.SumWeight holds the node's total. The add and remove helpers keep that
 * prefix-sum layout intact, which lets GetRandomDestinationEntity pick a neighbour in proportion
 * to weight with a single forward scan. The pair-level calls (AddConnection, RemoveConnection,
 * UnjoinEntityAndReconnect) edit both nodes' buffers through the single-direction helpers, and
 * these edits go through EntityManager directly rather than through lookups.
 */
using Rentanix.Extensions;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class PedestrianNodeEntityUtils
    {
        /// <summary>
        /// Number of seeded draws GetRandomDestinationEntity tries before it falls back to an index
        /// taken from the seed.
        /// </summary>
        private const int AttemptCount = 10;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Entity GetRandomDestinationEntity(in DynamicBuffer<NodeConnectionDataElement> pedestrianNodeConnector, in ComponentLookup<NodeSettingsComponent> nodeSettingsLookup, in ComponentLookup<NodeCapacityComponent> nodeCapacityLookup, uint sourceSeed, float sumWeight = 0.0f)
        {
            // Passing Entity.Null as the ignored entity means no real neighbour is excluded by
            // identity, while the settings and capacity checks still apply.
            return GetRandomDestinationEntity(pedestrianNodeConnector, nodeSettingsLookup, nodeCapacityLookup, sourceSeed, Entity.Null, sumWeight);
        }

        /// <summary>
        /// Picks a neighbour from the buffer: weighted by the cumulative SumWeight when sumWeight
        /// &gt; 0, uniform otherwise. A pick is accepted only if it differs from ignoreEntity, has
        /// NodeSettingsComponent and its NodeCapacityComponent reports IsAvailableForTarget. Draws
        /// are seeded only from sourceSeed and the attempt index. After AttemptCount rejected
        /// draws, a seed-indexed neighbour is returned without those checks.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Entity GetRandomDestinationEntity(in DynamicBuffer<NodeConnectionDataElement> pedestrianNodeConnector, in ComponentLookup<NodeSettingsComponent> nodeSettingsLookup, in ComponentLookup<NodeCapacityComponent> nodeCapacityLookup, uint sourceSeed, Entity ignoreEntity, float sumWeight = 0.0f)
        {
            // A missing or empty buffer has no candidate, so Entity.Null tells the caller there is
            // nowhere to go.
            if (!pedestrianNodeConnector.IsCreated || pedestrianNodeConnector.Length == 0)
            {
                return Entity.Null;
            }

            // A single neighbour is returned without the ignore, settings or capacity checks,
            // since there is nothing else to draw.
            if (pedestrianNodeConnector.Length == 1)
            {
                return pedestrianNodeConnector[0].ConnectedEntity;
            }

            int attempt;

            do
            {
                attempt = 0;

                // The first draw always uses the caller's seed, so it is reproducible for a given
                // sourceSeed.
                var currentSeed = sourceSeed;

                while (attempt < AttemptCount)
                {
                    Random random = new Random(currentSeed);

                    Entity entity = Entity.Null;

                    if (sumWeight > 0)
                    {
                        // Example: weights 2, 3 and 5 are stored as SumWeight 2, 5 and 10. With
                        // sumWeight 10, a draw of 4.2 fails 4.2 <= 2 and passes 4.2 <= 5, which
                        // selects the second entry. If sumWeight exceeds the last stored
                        // SumWeight, a draw past it matches nothing and entity stays Entity.Null.
                        float randomWeight = random.NextFloat(0, sumWeight);

                        for (int i = 0; i < pedestrianNodeConnector.Length; i++)
                        {
                            if (randomWeight <= pedestrianNodeConnector[i].SumWeight)
                            {
                                entity = pedestrianNodeConnector[i].ConnectedEntity;
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Uniform path when no weight total is supplied; NextInt's upper bound is
                        // exclusive, so the index stays inside the buffer.
                        entity = pedestrianNodeConnector[random.NextInt(0, pedestrianNodeConnector.Length)].ConnectedEntity;
                    }

                    // Settings presence is tested before nodeCapacityLookup is indexed, so
                    // short-circuiting rejects a neighbour without node settings before its
                    // capacity is read.
                    if (entity != ignoreEntity && nodeSettingsLookup.HasComponent(entity) && nodeCapacityLookup[entity].IsAvailableForTarget())
                    {
                        return entity;
                    }

                    // The next seed is derived from the original sourceSeed and the attempt index,
                    // not from the previous seed, so retries differ while staying tied to
                    // sourceSeed.
                    currentSeed = sourceSeed.ModifySeed(attempt);
                    attempt++;
                }
            }
            while (attempt < AttemptCount && ignoreEntity != Entity.Null);

            // Fallback after every draw was rejected: the neighbour is indexed by the seed, e.g.
            // seed 23 with 5 entries gives index 3. It skips the availability checks, so it can
            // return ignoreEntity or a node with no free capacity.
            int id = math.abs((int)sourceSeed) % pedestrianNodeConnector.Length;
            // math.abs of int.MinValue stays negative, which makes the remainder zero or negative;
            // the clamp pulls such an index back to 0.
            id = math.clamp(id, 0, pedestrianNodeConnector.Length - 1);
            return pedestrianNodeConnector[id].ConnectedEntity;
        }

        /// <summary>
        /// Removes the link in both directions and returns true if either buffer changed, so a
        /// one-sided link is still cleaned up.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool RemoveConnection(EntityManager entityManager, Entity sourceEntity, Entity removeEntity)
        {
            bool hasChangeData = false;

            if (RemoveConnectedEntity(entityManager, sourceEntity, removeEntity))
            {
                hasChangeData = true;
            }

            if (RemoveConnectedEntity(entityManager, removeEntity, sourceEntity))
            {
                hasChangeData = true;
            }

            return hasChangeData;
        }

        /// <summary>
        /// Detaches unjoinEntity from node1 and node2. When reconnect is true, it then links node1
        /// and node2 directly, bridging the path that ran through the removed node. Each side of
        /// the new link stores the other node's own Weight. If the two were already linked, the
        /// duplicate check leaves the existing entries unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void UnjoinEntityAndReconnect(EntityManager entityManager, Entity node1, Entity node2, Entity unjoinEntity, bool reconnect = true)
        {
            RemoveConnection(entityManager, node1, unjoinEntity);
            RemoveConnection(entityManager, node2, unjoinEntity);

            if (!reconnect)
            {
                return;
            }

            var node1Component = entityManager.GetComponentData<NodeSettingsComponent>(node1);
            var node2Component = entityManager.GetComponentData<NodeSettingsComponent>(node2);

            AddConnection(entityManager, node1, node2, node1Component.Weight, node2Component.Weight);
        }

        /// <summary>
        /// Removes the first entry for removeEntity from sourceEntity's buffer while keeping the
        /// cumulative SumWeight sequence consistent. If removeEntity is not listed, it returns
        /// false and writes nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool RemoveConnectedEntity(EntityManager entityManager, Entity sourceEntity, Entity removeEntity)
        {
            bool connectedEntityRemoved = false;

            var connectedEntityBuffer = entityManager.GetBuffer<NodeConnectionDataElement>(sourceEntity);
            var settingsComponent = entityManager.GetComponentData<NodeSettingsComponent>(sourceEntity);

            float summaryWeightTotal = 0;
            float lastSummaryWeight = 0;

            for (int i = 0; i < connectedEntityBuffer.Length; i++)
            {
                var checkEntity = connectedEntityBuffer[i].ConnectedEntity;

                if (checkEntity == removeEntity)
                {
                    // The entry's own weight is its cumulative value minus the previous entry's
                    // value (zero for the first entry).
                    summaryWeightTotal = connectedEntityBuffer[i].SumWeight - lastSummaryWeight;

                    // Later entries drop by the removed weight. Example: SumWeight 2, 5, 10 with
                    // the middle entry (weight 3) removed leaves 2 and 7, and the node total falls
                    // from 10 to 7.
                    for (int k = i + 1; k < connectedEntityBuffer.Length; k++)
                    {
                        var element = connectedEntityBuffer[k];
                        element.SumWeight -= summaryWeightTotal;

                        connectedEntityBuffer[k] = element;
                    }

                    connectedEntityBuffer.RemoveAt(i);
                    connectedEntityRemoved = true;
                    break;
                }

                // Remembers this entry's cumulative value as the "previous" value for the next
                // iteration.
                lastSummaryWeight = connectedEntityBuffer[i].SumWeight;
            }

            if (connectedEntityRemoved)
            {
                // Keeps the node total equal to the last entry's SumWeight, which
                // AddConnectedEntity relies on when it appends the next cumulative value.
                settingsComponent.SumWeight -= summaryWeightTotal;
                entityManager.SetComponentData(sourceEntity, settingsComponent);
            }

            return connectedEntityRemoved;
        }

        /// <summary>
        /// Links node1 and node2 in both directions. Each direction stores the weight of the node
        /// it points to: node1's buffer gets node2 with nodeWeight2, and node2's buffer gets node1
        /// with nodeWeight1. Both directions always check for duplicates, so an existing entry is
        /// left as it is. Returns true if either side was added.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool AddConnection(EntityManager entityManager, Entity node1, Entity node2, float nodeWeight1 = 1, float nodeWeight2 = 1, bool checkForDuplicates = true)
        {
            bool hasChangeData = false;

            if (AddConnectedEntity(entityManager, node1, node2, nodeWeight2, true))
            {
                hasChangeData = true;
            }

            if (AddConnectedEntity(entityManager, node2, node1, nodeWeight1, true))
            {
                hasChangeData = true;
            }

            return hasChangeData;
        }

        /// <summary>
        /// Appends connectedEntity with a SumWeight equal to the node's updated total, which keeps
        /// the buffer a running sum as long as that total matched the last entry. Returns false
        /// without writing when checkForDuplicates finds the entity already listed.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool AddConnectedEntity(EntityManager entityManager, Entity sourceEntity, Entity connectedEntity, float connectedWeight = 1, bool checkForDuplicates = true)
        {
            bool hasDuplicate = false;

            var connectedEntityBuffer = entityManager.GetBuffer<NodeConnectionDataElement>(sourceEntity);
            var settingsComponent = entityManager.GetComponentData<NodeSettingsComponent>(sourceEntity);

            if (checkForDuplicates)
            {
                for (int i = 0; i < connectedEntityBuffer.Length; i++)
                {
                    var checkEntity = connectedEntityBuffer[i].ConnectedEntity;

                    if (checkEntity == connectedEntity)
                    {
                        hasDuplicate = true;
                        break;
                    }
                }
            }

            if (!hasDuplicate)
            {
                settingsComponent.SumWeight += connectedWeight;
                connectedEntityBuffer.Add(new NodeConnectionDataElement() { SumWeight = settingsComponent.SumWeight, ConnectedEntity = connectedEntity });
                entityManager.SetComponentData(sourceEntity, settingsComponent);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Batch form of AddConnectedEntity. It reads each neighbour's weight from that neighbour's
        /// own NodeSettingsComponent and writes the node total once, after the loop.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool AddConnectedEntities(EntityManager entityManager, Entity sourceEntity, NativeList<Entity> connectedEntities, bool checkForDuplicates = true)
        {
            var connectedEntityBuffer = entityManager.GetBuffer<NodeConnectionDataElement>(sourceEntity);
            int currentBufferLength = connectedEntityBuffer.Length;

            var settingsComponent = entityManager.GetComponentData<NodeSettingsComponent>(sourceEntity);
            bool hasChanged = false;

            for (int k = 0; k < connectedEntities.Length; k++)
            {
                var connectedEntity = connectedEntities[k];
                bool hasDuplicate = false;

                if (checkForDuplicates)
                {
                    // Only entries present before the call are searched, so an entity listed twice
                    // in connectedEntities is appended twice.
                    for (int i = 0; i < currentBufferLength; i++)
                    {
                        var checkEntity = connectedEntityBuffer[i].ConnectedEntity;

                        if (checkEntity == connectedEntity)
                        {
                            hasDuplicate = true;
                            break;
                        }
                    }
                }

                if (!hasDuplicate)
                {
                    var weight = entityManager.GetComponentData<NodeSettingsComponent>(connectedEntity).Weight;

                    settingsComponent.SumWeight += weight;

                    connectedEntityBuffer.Add(new NodeConnectionDataElement() { SumWeight = settingsComponent.SumWeight, ConnectedEntity = connectedEntity });
                    hasChanged = true;
                }
            }

            if (hasChanged)
            {
                entityManager.SetComponentData(sourceEntity, settingsComponent);

                return true;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static NativeList<Entity> GetConnectedEntities(EntityManager entityManager, Entity sourceEntity, Allocator allocator = Allocator.TempJob, NativeList<Entity> ignoreEntities = default)
        {
            // The caller owns the returned list and must dispose it according to the chosen
            // allocator; TempJob is the default.
            var result = new NativeList<Entity>(allocator);
            GetConnectedEntities(entityManager, sourceEntity, ref result, ignoreEntities);
            return result;
        }

        /// <summary>
        /// Appends to entities without clearing it first. A default ignoreEntities is not created,
        /// so no neighbour is skipped. The buffer is fetched with read-only access.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void GetConnectedEntities(EntityManager entityManager, Entity sourceEntity, ref NativeList<Entity> entities, NativeList<Entity> ignoreEntities = default)
        {
            var connectedEntityBuffer = entityManager.GetBuffer<NodeConnectionDataElement>(sourceEntity, true);

            for (int i = 0; i < connectedEntityBuffer.Length; i++)
            {
                if (ignoreEntities.IsCreated && ignoreEntities.Contains(connectedEntityBuffer[i].ConnectedEntity))
                    continue;

                entities.Add(connectedEntityBuffer[i].ConnectedEntity);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsConnectedTo(EntityManager entityManager, Entity sourceEntity, Entity connectedEntity)
        {
            var connectedEntityBuffer = entityManager.GetBuffer<NodeConnectionDataElement>(sourceEntity, true);
            return connectedEntityBuffer.IsConnectedTo(connectedEntity);
        }

        /// <summary>
        /// Linear scan; Entity.Null is never reported as connected, even if an entry holds it.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsConnectedTo(this in DynamicBuffer<NodeConnectionDataElement> buffer, Entity connectedEntity)
        {
            if (connectedEntity == Entity.Null)
                return false;

            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i].ConnectedEntity == connectedEntity)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
