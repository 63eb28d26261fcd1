using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Baker.Road
{
    /// <summary>
    /// One frame (set of lamps) of a traffic light.
    /// </summary>
    public class TrafficLightFrame : MonoBehaviour
    {
        public TrafficLightObject TrafficLightObject;
    }
}
