namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// How a pedestrian at a crosswalk without lights yields to cars: cars slower than MinSpeed (m/s) are ignored,
    /// a car closer than BrakingRate times its speed makes it wait with IdleAction, and beyond DistanceFromCrosswalk
    /// from the crosswalk it no longer checks.
    /// </summary>
    public struct CrosswalkConfig
    {
        public float MinSpeed;
        public float BrakingRate;
        public float DistanceFromCrosswalk;
        public ActionState IdleAction;
    }
}
