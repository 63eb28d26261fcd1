namespace Rentanix.DotsCity.Simulation.Navigation
{
    /// <summary>
    /// Where an agent is with its custom route: waiting for a path, found or not, on the way, complete.
    /// Approaching is the game's name for NearlyCompleted.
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
        NearlyCompleted,
        Approaching = NearlyCompleted,
        DriveToDestinationPoint,
        Winded,
        Complete,
        Error,
    }
}
