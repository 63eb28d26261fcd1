/*
 * Asset holding an agent collider's serialized radius and height, with defaults of 0.5 and 2.
 */
using Rentanix.DotsCity.Hybrid.Core;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Hybrid
{
    #pragma warning disable CS0414

    [CreateAssetMenu(menuName = "Rentanix/City/Entities/AgentColliderHybridComponent")]
    public class AgentColliderHybridComponent : HybridComponentBase
    {
        [SerializeField] private float radius = 0.5f;
        [SerializeField] private float height = 2f;
    }
}
