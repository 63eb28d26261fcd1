using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// The traffic nodes of a road segment and, for a lit crossroad, its light handlers. Handler
    /// i is shown by the traffic-light objects whose ID is UniqueID + i (no IDs when UniqueID is
    /// 0).
    /// </summary>
    public class TrafficLightCrossroad : MonoBehaviour
    {
        public List<TrafficNode> TrafficNodes = new List<TrafficNode>();
        public List<TrafficLightHandler> LightHandlers = new List<TrafficLightHandler>();
        public int UniqueID;
    }
}
