using System;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// How an Animator plays an animation state: the Animator state to play on its layer, and the state that layer
    /// goes back to when a custom animation is left.
    /// </summary>
    [Serializable]
    public class LegacyAnimationData
    {
        public string StateName;
        public int Layer;
        public string ExitStateName = "Empty";
    }
}
