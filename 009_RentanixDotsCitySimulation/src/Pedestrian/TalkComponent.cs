/*
 * Two double timestamps per talker: when to switch talking and when to stop.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct TalkComponent : IComponentData, IQueryTypeParameter
    {
        public double SwitchTalkingTime;
        public double StopTalkingTime;
    }
}
