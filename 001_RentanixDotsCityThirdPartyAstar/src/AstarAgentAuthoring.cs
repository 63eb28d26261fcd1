/*
 * Bakes an authored GameObject into a dynamic entity that already carries the A* agent components
 * the path services look for, so they need not be added at runtime.
 */
using Pathfinding;
using Pathfinding.ECS;
using Pathfinding.Util;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    public class AstarAgentAuthoring : MonoBehaviour
    {
        private class AstarAgentAuthoringBaker : Baker<AstarAgentAuthoring>
        {
            public override void Bake(AstarAgentAuthoring authoring)
            {
                var entity = GetEntity(authoring.gameObject, TransformUsageFlags.Dynamic);

                // Never mode turns off automatic repathing on this agent.
                AddComponent(entity, new Pathfinding.ECS.AutoRepathPolicy
                {
                    mode = Pathfinding.AutoRepathPolicy.Mode.Never,
                });

                AddComponent<DestinationPoint>(entity);

                AddComponent(entity, new AgentMovementPlane
                {
                    value = new NativeMovementPlane(quaternion.identity)
                });

                // The path services register AstarManagedStateInitSystem only when their
                // allowStructuralChanges option is off.
                AddComponent<ManagedStateInit>(entity);
            }
        }
    }
}
