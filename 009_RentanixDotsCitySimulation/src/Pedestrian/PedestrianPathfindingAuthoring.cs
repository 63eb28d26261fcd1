using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Puts the custom route components on a pedestrian prefab, so a path service can route it
    /// without structural changes.
    /// </summary>
    public class PedestrianPathfindingAuthoring : MonoBehaviour
    {
        public bool builtInPathfinding = true;

        private class PedestrianPathfindingAuthoringBaker : Baker<PedestrianPathfindingAuthoring>
        {
            public override void Bake(PedestrianPathfindingAuthoring authoring)
            {
                var entity = GetEntity(authoring.gameObject, TransformUsageFlags.Dynamic);

                // The tag starts disabled; starting a path enables it.
                AddComponent(entity, typeof(CustomReachTargetTag));
                SetComponentEnabled<CustomReachTargetTag>(entity, false);
                AddBuffer<NodeSequenceElement>(entity);

                AddComponent(entity, typeof(PathAgentComponent));
                AddComponent(entity, typeof(PathAgentUpdateState));
                SetComponentEnabled<PathAgentUpdateState>(entity, false);

                if (authoring.builtInPathfinding)
                {
                    AddComponent(entity, typeof(PedestrianPathfindingSystem.PathRequest));
                    SetComponentEnabled<PedestrianPathfindingSystem.PathRequest>(entity, false);
                }
            }
        }
    }
}
