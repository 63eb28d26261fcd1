/*
 * A NavMeshObstacle factory that adds nothing to SimpleFactoryBase; the loader draws obstacles
 * from it with Get.
 */
using Rentanix.DotsCity.Core;
using UnityEngine.AI;

namespace Rentanix.DotsCity.NavMesh
{
    public class NavMeshObstacleFactory : SimpleFactoryBase<NavMeshObstacle>
    {
    }
}
