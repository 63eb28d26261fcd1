using Rentanix.DotsCity.Common;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using System.Diagnostics;
using Unity.Burst;
using Unity.Entities;
using UnityEngine;
using Debug = UnityEngine.Debug;

#if ASTAR_PATHFINDING_PROJECT && (DOTSCITY_PEDESTRIAN_ASTAR_SUPPORT || DOTSCITY_TRAFFIC_ASTAR_SUPPORT)

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    [UpdateInGroup(typeof(RuntimeSystemGroup))]
    [BurstCompile]
    public partial class AstarManagedStateInitSystem : SystemBase
    {
        protected override void OnCreate()
        {
            base.OnCreate();

            if (_DotsCityMode.AstarMode == AstarMode.Full)
            {
                World.CreateSystemManaged<AstarPedestrianStructuralSystem>();
                World.CreateSystemManaged<AstarTrafficStructuralSystem>();
                World.CreateSystemManaged<AstarUpdateStateEventSystem>();
            }
            else
            {
                Debug.LogError("The Astar mode is 'None'. Please set Astar mode to 'Full' in the _DotsCityMode asset before using this package.");
            }
        }

        protected override void OnUpdate()
        {
        }
    }
}
#endif
