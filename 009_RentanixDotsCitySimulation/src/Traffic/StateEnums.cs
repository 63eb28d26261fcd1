namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// byte-backed to keep components small. Values follow declaration order, so None stays 0 and
    /// means unset.
    /// </summary>
    public enum ApproachType : byte
    {
        /// <summary>
        /// Default state only used in calculations. Do not set.
        /// </summary>
        None,
        /// <summary>
        /// Default state
        /// </summary>
        Default,
        /// <summary>
        /// Approach method that set agents speed to 0 - acceleration when entering in merge node.
        /// </summary>
        Soft,
        /// <summary>
        /// Approach method that reverts ToIntersect vector direction.
        /// </summary>
        Light,
        /// <summary>
        /// Approach method that sets a braking speed when a node doesn't have next node 
        /// </summary>
        NoNextNode,
        /// <summary>
        /// Approach method, that sets a breaking value when the current node is overlapped with next node. 
        /// Used by half size mode.
        /// </summary>
        BrakingLaneSoft,
        /// <summary>
        /// Approach method, that sets a full breaking value when the current node is overlapped with next node. 
        /// Used by half size mode.
        /// </summary>
        BrakingLane,
    }

    /// <summary>
    /// Explicit byte values. They are not marked Flags, so treat them as exclusive values.
    /// </summary>
    public enum IgnoreType : byte
    {
        None = 0,
        Collision = 1,
        Avoidance = 2,
        Obstacle = 3,
    }

    /// <summary>
    /// Values are powers of two and used as bits, even though the enum has no Flags attribute.
    /// </summary>
    public enum DestinationStateFlags : byte
    {
        /// <summary>
        /// Default value
        /// </summary>
        Default = 0,
        /// <summary>
        /// CustomProcessComponent tag used for custom processing comination i.e Avoidance handling without writing all functional.
        /// </summary>
        CustomProcess = 1,
        /// <summary>
        /// Switching to a backward movement when path is destoyed.
        /// </summary>
        ReverseMovement = 2,
        /// <summary>
        /// Agent in idle
        /// </summary>
        Idle = 4,
    }

    /// <summary>
    /// Explicit values. Expired is the final state for the movement node.
    /// </summary>
    public enum DestinationState : byte
    {
        /// <summary>
        /// Default state
        /// </summary>
        Default = 0,
        /// <summary>
        /// Agent cached achieved chunk and waiting for achive call from system
        /// </summary>
        WaitingForAchieve = 1,
        /// <summary>
        /// Agent achieved end of current node
        /// </summary>
        Achieved = 2,
        /// <summary>
        /// Agent achieved end of movement node
        /// </summary>
        Expired = 3,
        /// <summary>
        /// A custom destination not yet set up (the custom destination system's name for Default)
        /// </summary>
        Idle = Default,
    }

    /// <summary>
    /// Explicit values 0..10, so append new states at 11 and above.
    /// </summary>
    public enum AvoidanceState : byte
    {
        /// <summary>
        /// Default state
        /// </summary>
        Default = 0,
        /// <summary>
        /// Cyclic state to avoid the other agent and after resume to target
        /// </summary>
        CyclicObstacleAvoidance = 1,
        /// <summary>
        /// Collision state to change lane
        /// </summary>
        CollisionAvoidance = 2,
        /// <summary>
        /// Obstacle avoidance to avoid a stucking
        /// </summary>
        ObstacleAvoidance = 3,
        /// <summary>
        /// Set a target point to back to successfully switch to an original node
        /// </summary>
        ResumeToTarget = 4,
        /// <summary>
        /// Reverse avoidance to back to node with a higher reverse speed 
        /// </summary>
        ReverseClose = 5,
        /// <summary>
        /// Avoidance state that invokes when resuming of target node is failed
        /// </summary>
        RetryStuckResume = 6,
        /// <summary>
        /// Main state for lane changing avoidance
        /// </summary>
        ChangeLane = 7,
        /// <summary>
        /// Agent waiting for switch to another lane but lacing for empty space
        /// </summary>
        WaitingForChange = 8,
        /// <summary>
        /// Agent waiting for a player
        /// </summary>
        WaitForPlayer = 9,
        /// <summary>
        /// It calls if a returned lane is equal to current lane
        /// </summary>
        RecalcObstacle = 10,
    }

    /// <summary>
    /// Byte flags. Only four bits remain free, with the next value being 16.
    /// </summary>
    [System.Flags]
    public enum AvoidanceFlags : byte
    {
        None = 0,
        ChangeFailed = 1,
        WaitedForPlayer = 2,
        NextPath = 4,
        LeftAvoidance = 8,
        // The names the advanced avoidance sets these flags under.
        ChangeLander = ChangeFailed,
        IsPlayer = WaitedForPlayer,
        LeftDirection = LeftAvoidance,
    }

    /// <summary>
    /// Outcome of an achieve check. Default (0) means no result yet.
    /// </summary>
    public enum AchieveState : byte
    {
        Default,
        Success,
        NoTarget,
        ChangeLane,
        Backward,
        Cull
    }

    public enum BlinkerState
    {
        None,
        Left,
        Right
    }
}
