/*
 * Asset, made from the editor create menu, that adds TrafficCustomRaycastTargetTag to an entity's
 * component set.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    [CreateAssetMenu(menuName = "Rentanix/City/Entities/TrafficCustomRaycastTargetTagHybrid")]
    public class CustomRaycastTargetHybridComponent : HybridComponentBase, IRuntimeEntityComponentSetProvider
    {
        public ComponentType[] GetComponentSet()
        {
            return new ComponentType[]
            {
                typeof(TrafficCustomRaycastTargetTag),
            };
        }
    }
}
