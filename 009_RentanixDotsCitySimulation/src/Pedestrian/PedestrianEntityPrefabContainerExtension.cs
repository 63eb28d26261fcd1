/*
 * Extension methods that pick a prefab entity from a pedestrian's buffer of prefab variants.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class PedestrianEntityPrefabContainerExtension
    {
        public static bool HasPrefabVariants(this in DynamicBuffer<PedestrianEntityPrefabContainer> buffer)
        {
            return buffer.Length > 1;
        }

        public static Entity GetFirstPrefab(this in DynamicBuffer<PedestrianEntityPrefabContainer> buffer)
        {
            // Reads index 0 without a length check, so the buffer must hold at least one element.
            return buffer[0].PrefabEntity;
        }

        public static Entity GetRandomPrefab(this in DynamicBuffer<PedestrianEntityPrefabContainer> buffer, Random random)
        {
            return GetRandomPrefab(in buffer, random, out _);
        }

        public static Entity GetRandomPrefab(this in DynamicBuffer<PedestrianEntityPrefabContainer> buffer, Random random, out int skinIndex)
        {
            // Stays -1 when no random choice is made, that is for one element or for none.
            skinIndex = -1;

            if (buffer.Length == 1)
            {
                return buffer[0].PrefabEntity;
            }
            else if (buffer.Length > 1)
            {
                // The upper bound is exclusive, so length 4 gives an index from 0 to 3, and each
                // variant can be chosen.
                skinIndex = random.NextInt(0, buffer.Length);
                return buffer[skinIndex].PrefabEntity;
            }

            // An empty buffer returns Entity.Null.
            return default;
        }
    }
}
