/*
 * Seat layout for a node: its initial position and rotation, seat count, base offset, spacing
 * between seats, entry offset, seat height, and a flag that reverses seat direction.
 */
using Unity.Entities;
using Unity.Mathematics;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct NodeSeatSettingsComponent : IComponentData, IQueryTypeParameter
    {
        public float3 InitialPosition;
        public quaternion InitialRotation;
        public int SeatsCount;
        public float3 BaseOffset;
        public float SeatOffset;
        public float EnterSeatOffset;
        public float SeatHeight;
        public bool RevertSeatDirection;
    }
}
