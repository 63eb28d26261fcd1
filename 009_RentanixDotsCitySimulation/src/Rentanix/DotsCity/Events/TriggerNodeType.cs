namespace Rentanix.DotsCity.Events
{
    /// <summary>
    /// Which kind of agent entered the trigger node.
    /// </summary>
    public enum TriggerNodeType
    {
        Default,
        Pedestrian,
        Traffic,
    }
}
