/*
 * Per-entity skin index, plus the timestamp recorded when that skin was loaded.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianCommonSettings : IComponentData, IQueryTypeParameter
    {
        public int SkinIndex;
        public float LoadSkinTimestamp;
    }
}
