using System;

namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// One phase of a light cycle.
    /// </summary>
    [Serializable]
    public struct LightStateInfo
    {
        public LightState LightState;
        public float Duration;
    }
}
