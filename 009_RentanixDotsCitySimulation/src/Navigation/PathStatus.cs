namespace Rentanix.DotsCity.Simulation.Navigation
{
    /// <summary>
    /// Where an agent is with its custom route: waiting for a path, found or not, on the way, complete.
    /// </summary>
    public enum PathStatus
    {
        None,
        WaitingForPath,
        Running,
        Found,
        PathFound,
        NotFound,
        TargetNotExist,
        TargetIsNotFound,
        AgentNotExist,
        OnTheWay,
        Approaching,
        NearlyCompleted,
        DriveToDestinationPoint,
        Winded,
        Complete,
        Error,
    }
}
