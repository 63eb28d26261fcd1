namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// The end of the baking logs that name a road object by its instance ID.
    /// </summary>
    public static class TrafficObjectFinderMessage
    {
        public static string GetMessage()
        {
            return ". Find the object by its InstanceId in the road scene.";
        }
    }
}
