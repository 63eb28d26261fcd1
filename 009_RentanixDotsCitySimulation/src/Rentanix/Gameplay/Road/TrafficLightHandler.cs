using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// One light of a crossroad in the scene (listed by its TrafficLightCrossroad): the phases it
    /// cycles through. Its entity becomes the light handler.
    /// </summary>
    public class TrafficLightHandler : MonoBehaviour
    {
        public List<LightStateInfo> LightStates = new List<LightStateInfo>();
    }
}
