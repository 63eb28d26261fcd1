/*
 * Links an entity to a seat slot and tracks sitting progress: seat entity and index, seat and
 * entry poses, current SitState, an exit flag and a deactivate timestamp. As
 * ICleanupComponentData, it stays on a destroyed entity until a system removes it.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Unity.Entities;
using Unity.Mathematics;
using ICleanupComponentData = Unity.Entities.ICleanupComponentData;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct SeatSlotLinkedComponent : IComponentData, ICleanupComponentData, IQueryTypeParameter
    {
        public float DeactivateTimestamp;
        public bool Exited;
        public SitState SitState;
        public Entity SeatEntity;
        public int SeatIndex;
        public float3 SeatPosition;
        public quaternion SeatRotation;
        public float3 EnterSeatPosition;
    }
}
