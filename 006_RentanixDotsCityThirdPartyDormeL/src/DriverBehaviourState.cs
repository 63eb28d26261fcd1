/*
 * Single-integer component holding a global counter index, zero until some code assigns it.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    public struct DriverBehaviourState : IComponentData
    {
        public int GlobalCounterIndex;
    }
}
