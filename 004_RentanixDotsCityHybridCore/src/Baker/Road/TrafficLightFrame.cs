using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Baker.Road
{
    /// <summary>
    /// One frame (set of lamps) of a traffic light; a frame may have no yellow lamp.
    /// </summary>
    public class TrafficLightFrame : MonoBehaviour
    {
        public TrafficLightObject TrafficLightObject;
        public GameObject Red;
        public GameObject Yellow;
        public GameObject Green;
    }
}
