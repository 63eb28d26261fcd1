using Rentanix.Gameplay.Config.Road;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// The traffic nodes of a road segment and, for a lit crossroad, its light handlers: one per
    /// light of LightStateContainer, cycling through that light's phases. Handler i is shown by
    /// the traffic-light objects whose ID is UniqueID + i (no IDs when UniqueID is 0).
    /// </summary>
    public class TrafficLightCrossroad : MonoBehaviour
    {
        public List<TrafficNode> TrafficNodes = new List<TrafficNode>();
        public SharedLightStateContainer LightStateContainer;
        public int UniqueID;

        public bool HasLights => LightStateContainer != null && LightStateContainer.LightCount > 0;
    }
}
