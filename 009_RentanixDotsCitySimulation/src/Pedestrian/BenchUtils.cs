using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The seats of a bench node: taking and freeing a seat, and where a seat and its entry point are (see
    /// NodeSeatSettingsComponent for the layout).
    /// </summary>
    public static class BenchUtils
    {
        /// <summary>Takes the first free seat for the pedestrian; index is -1 when every seat is taken.</summary>
        public static bool EnterAnySeat(Entity entity, ref DynamicBuffer<BenchSeatElement> seats, out int index)
        {
            for (index = 0; index < seats.Length; index++)
            {
                if (seats[index].SeatedEntity == Entity.Null)
                {
                    seats[index] = new BenchSeatElement { SeatedEntity = entity };
                    return true;
                }
            }

            index = -1;
            return false;
        }

        public static void LeaveSeat(Entity entity, ref DynamicBuffer<BenchSeatElement> seats, int index)
        {
            if (index >= 0 && index < seats.Length && seats[index].SeatedEntity == entity)
            {
                seats[index] = new BenchSeatElement();
            }
        }

        /// <summary>The seat's facing: the bench's rotation, turned round with RevertSeatDirection.</summary>
        public static quaternion GetSeatRotation(in NodeSeatSettingsComponent settings)
        {
            return settings.RevertSeatDirection ? math.mul(settings.InitialRotation, quaternion.RotateY(math.PI)) : settings.InitialRotation;
        }

        /// <summary>The seat's point on the ground, along the bench's right axis.</summary>
        public static float3 GetSeatPosition(int index, in NodeSeatSettingsComponent settings)
        {
            return settings.InitialPosition + math.mul(settings.InitialRotation, settings.BaseOffset + new float3(settings.SeatOffset * index, 0, 0));
        }

        /// <summary>The point in front of the seat where the pedestrian stands before sitting down.</summary>
        public static float3 GetEnterPosition(int index, in NodeSeatSettingsComponent settings)
        {
            return GetSeatPosition(index, settings) + math.mul(GetSeatRotation(settings), new float3(0, 0, settings.EnterSeatOffset));
        }
    }
}
