/*
 * Bakes routing state onto a traffic car entity: a fixed-route tag, component and node buffer,
 * path-agent data and update state, and, when builtInPathfinding is true, a
 * TrafficPathfindingSystem.PathRequest.
 */
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficPathfindingAuthoring : MonoBehaviour
    {
        public bool builtInPathfinding = true;

        private class PedestrianPathfindingAuthoringBaker : Baker<TrafficPathfindingAuthoring>
        {
            public override void Bake(TrafficPathfindingAuthoring authoring)
            {
                var entity = GetEntity(authoring.gameObject, TransformUsageFlags.Dynamic);

                AddComponent(entity, typeof(TrafficFixedRouteTag));
                // Enableable components are added disabled so code can switch them on later
                // without a structural change; while disabled, they don't match queries that
                // require them.
                SetComponentEnabled<TrafficFixedRouteTag>(entity, false);
                AddComponent(entity, typeof(TrafficFixedRouteComponent));
                AddBuffer<FixedRouteNodeElement>(entity);

                AddComponent(entity, typeof(PathAgentComponent));
                AddComponent(entity, typeof(PathAgentUpdateState));
                SetComponentEnabled<PathAgentUpdateState>(entity, false);

                // With builtInPathfinding false, the entity gets no PathRequest at all.
                if (authoring.builtInPathfinding)
                {
                    AddComponent(entity, typeof(TrafficPathfindingSystem.PathRequest));
                    SetComponentEnabled<TrafficPathfindingSystem.PathRequest>(entity, false);
                }
            }
        }
    }
}
