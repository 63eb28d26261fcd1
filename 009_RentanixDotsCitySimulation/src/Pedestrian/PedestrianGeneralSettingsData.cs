/*
 * Blob payload of global pedestrian settings: the entity baking type and whether pedestrians
 * exist, plus feature toggles for navigation, parking, public traffic, talking, benches, triggers
 * and spawn events.
 */
using Rentanix.DotsCity.Core;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct PedestrianGeneralSettingsData
    {
        public EntityBakingType EntityBakingType;
        public bool HasPedestrian;
        public bool NavigationSupport;
        public bool ParkingSupport;
        public bool TrafficPublicSupport;
        public bool TalkingSupport;
        public bool BenchSystemSupport;
        public bool TriggerSupport;
        public bool InvokeSpawnEvent;
    }
}
