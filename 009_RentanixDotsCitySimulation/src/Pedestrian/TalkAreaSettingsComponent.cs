/*
 * Talk area options: an integer unlimited-talk setting and a minimum and maximum talk time.
 */
using Unity.Entities;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct TalkAreaSettingsComponent : IComponentData, IQueryTypeParameter
    {
        public int UnlimitedTalkTime;
        public float MinTalkTime;
        public float MaxTalkTime;
    }
}
