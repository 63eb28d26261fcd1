using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// A light trigger on a scene traffic node: its source light stays red and its target lights
    /// green until a car heading for the node's lanes comes within the trigger distance; then they
    /// swap until the car has passed (LightTriggerSystem).
    /// </summary>
    [RequireComponent(typeof(TrafficNode))]
    public class TrafficNodeLightTriggerAuthoring : MonoBehaviour
    {
        public TrafficLightHandler SourceLight;
        public TrafficLightHandler[] TargetLights = new TrafficLightHandler[0];
        public float TriggerDistance = 20f;

        private class TrafficNodeLightTriggerAuthoringBaker : Baker<TrafficNodeLightTriggerAuthoring>
        {
            public override void Bake(TrafficNodeLightTriggerAuthoring authoring)
            {
                var targets = new NativeArray<Entity>(authoring.TargetLights.Length, Allocator.Temp);

                for (int i = 0; i < targets.Length; i++)
                {
                    targets[i] = GetEntity(authoring.TargetLights[i], TransformUsageFlags.None);
                }

                AddComponent(GetEntity(TransformUsageFlags.None), new TrafficNodeLightTriggerBakingData
                {
                    SourceLightEntity = GetEntity(authoring.SourceLight, TransformUsageFlags.None),
                    TargetLightEntities = targets,
                    TriggerDistance = authoring.TriggerDistance,
                });
            }
        }
    }
}
