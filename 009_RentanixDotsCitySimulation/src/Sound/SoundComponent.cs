/*
 * Identifies the sound an entity plays by integer id.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Sound
{
    public struct SoundComponent : IComponentData, IQueryTypeParameter
    {
        public int Id;
    }
}
