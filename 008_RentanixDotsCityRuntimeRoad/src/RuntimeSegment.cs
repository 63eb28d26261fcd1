using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.Gameplay.Road;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad
{
    /// <summary>
    /// A road segment placed in the scene at runtime: its crossroad (the scene traffic nodes, with
    /// the runtime road segment they were placed for) and its scene pedestrian nodes.
    /// </summary>
    public class RuntimeSegment : MonoBehaviour
    {
        public PedestrianNode[] pedestrianNodes;
        public Dictionary<TrafficLightCrossroad, RuntimeSegmentCustom> crossroadData = new Dictionary<TrafficLightCrossroad, RuntimeSegmentCustom>();
    }
}
