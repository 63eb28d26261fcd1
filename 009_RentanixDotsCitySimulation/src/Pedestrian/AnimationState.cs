namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// The animation a pedestrian's animator plays; Default (zero) is the one of its movement state, None is no known animation.
    /// </summary>
    public enum AnimationState
    {
        Default,
        None,
        Talking,
        Idle,
        Walking,
        Running,
    }
}
