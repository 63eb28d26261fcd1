namespace Rentanix.DotsCity.Simulation.Traffic
{
    /// <summary>
    /// DefaultLaneSpeed in m/s is the limit of lanes without their own.
    /// </summary>
    public struct TrafficCommonSettingsConfigBlob
    {
        public float DefaultLaneSpeed;
        public EntityType EntityType;
        public DetectObstacleMode DetectObstacleMode;

        public bool NoPhysics => EntityType == EntityType.PureEntityNoPhysics;
    }
}
