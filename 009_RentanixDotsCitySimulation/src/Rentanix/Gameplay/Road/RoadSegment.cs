using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// A road segment in the scene (a straight road or a crossroad): its traffic nodes with their
    /// lanes, paths and lights under its crossroad, and its pedestrian nodes.
    /// </summary>
    [RequireComponent(typeof(TrafficLightCrossroad))]
    public class RoadSegment : MonoBehaviour
    {
        public List<PedestrianNode> PedestrianNodes = new List<PedestrianNode>();
        public int SectionIndex;

        public TrafficLightCrossroad TrafficLightCrossroad => GetComponent<TrafficLightCrossroad>();
    }
}
