using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Baker.Road
{
    /// <summary>
    /// A traffic light in the scene; its frames are child objects.
    /// </summary>
    public class TrafficLightObject : MonoBehaviour
    {
    }
}
