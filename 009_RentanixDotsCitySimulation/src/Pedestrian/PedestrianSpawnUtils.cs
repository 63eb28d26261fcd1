using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public static class PedestrianSpawnUtils
    {
        /// <summary>
        /// A pedestrian to place between the source node and the node it walks to.
        /// </summary>
        public struct SpawnRequestParams
        {
            public ComponentLookup<NodeLightSettingsComponent> NodeLightSettingsLookup;
            public ComponentLookup<LocalToWorld> WorldTransformLookup;
            public Entity SourceEntity;
            public Entity DstEntity;
            public Entity PedestrianEntity;
            public NodeSettingsComponent TargetNodeSettings;
        }

        /// <summary>
        /// A random point on the way from the source to the target.
        /// </summary>
        public static float3 GetRandomSpawnPosition(float3 sourcePosition, float3 targetPosition, Random randomGen)
        {
            return math.lerp(sourcePosition, targetPosition, randomGen.NextFloat());
        }
    }
}
