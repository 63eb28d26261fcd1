using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The ragdoll prefab of a pedestrian skin.
    /// </summary>
    public class PedestrianRagdoll : MonoBehaviour
    {
    }
}
