namespace Rentanix.Gameplay.Road
{
    /// <summary>
    /// The lamp names and the phase names are the same states.
    /// </summary>
    public enum LightState
    {
        None,
        RedYellow,
        Red,
        Green,
        Warning,
        Prepare = RedYellow,
        Stop = Red,
        Go = Green,
        Attention = Warning,
    }
}
