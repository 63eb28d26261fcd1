/*
 * Temporary traffic node record with a min and max path settings index range and a Temp flag.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    public struct TrafficNodeTempData
    {
        public Entity Entity;
        public int MinPathSettingsIndex;
        public int MaxPathSettingsIndex;
        public bool Temp;
    }
}
