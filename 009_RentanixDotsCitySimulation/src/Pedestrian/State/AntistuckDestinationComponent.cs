using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian.State
{
    /// <summary>
    /// The escape target of a stuck pedestrian, away from what it collides with, and the state it had before.
    /// </summary>
    public struct AntistuckDestinationComponent : IComponentData
    {
        public float ActivateTimestamp;
        public float3 Destination;
        public float3 DstDirection;
        public quaternion DstRotation;
        public ActionState PreviousActionState;
        public ActionState PreviousFlags;
    }
}
