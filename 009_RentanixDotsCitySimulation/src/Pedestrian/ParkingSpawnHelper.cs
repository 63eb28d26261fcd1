/*
 * Spawns one pedestrian at a spawn-point node. It picks a connected node with a seeded random and
 * turns the pedestrian horizontally toward it. Position, rotation and destination are then handed
 * to PedestrianInitUtils.Initialize on the caller's command buffer.
 */
using Rentanix.Extensions;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class ParkingSpawnHelper
    {
        /// <summary>
        /// A pedestrian to spawn at a spawn point node (such as a parking place), with the node's connections.
        /// </summary>
        public struct ParkingSpawnData
        {
            public uint Seed;
            public Entity PedestrianEntityPrefab;
            public Entity SpawnPointEntity;
            public DynamicBuffer<NodeConnectionDataElement> NodeConnectionData;
            public ComponentLookup<LocalToWorld> WorldTransformLookup;
            public int SkinIndex;
        }

        /// <summary>
        /// Spawns the pedestrian at the spawn point, walking to one of its connected nodes; nothing if it has none.
        /// </summary>
        public static void Spawn(ref EntityCommandBuffer commandBuffer, in ParkingSpawnData spawnData, in BlobAssetReference<PedestrianSettings> pedestrianSettings)
        {
            var connections = spawnData.NodeConnectionData;

            // A spawn point without connections queues nothing.
            if (connections.Length == 0)
            {
                return;
            }

            // The same Seed always picks the same connection, and the Seed is passed on as the
            // pedestrian's own seed.
            var random = new Random(spawnData.Seed);
            var target = connections[random.NextInt(0, connections.Length)].ConnectedEntity;
            // Both the spawn point and the chosen target must have LocalToWorld for these lookups.
            var position = spawnData.WorldTransformLookup[spawnData.SpawnPointEntity].Position;
            var targetPosition = spawnData.WorldTransformLookup[target].Position;
            // normalizesafe falls back to forward when the flattened offset has zero length.
            var direction = math.normalizesafe((targetPosition - position).Flat(), math.forward());

            var pedestrian = commandBuffer.Instantiate(spawnData.PedestrianEntityPrefab);
            // The spawn point becomes the previous node and destination, and the target's exact
            // position becomes the destination value.
            PedestrianInitUtils.Initialize(ref commandBuffer, pedestrian, new SpawnParams
            {
                DestinationComponent = new DestinationComponent
                {
                    DestinationNode = target,
                    PreviuosDestinationNode = spawnData.SpawnPointEntity,
                    Value = targetPosition,
                    PreviousDestination = position,
                },
                RigidTransform = new RigidTransform(quaternion.LookRotationSafe(direction, math.up()), position),
                Seed = spawnData.Seed,
                SkinIndex = spawnData.SkinIndex,
            }, pedestrianSettings);
        }
    }
}
