namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// Movement settings shared by all pedestrians.
    /// </summary>
    public struct PedestrianSettings
    {
        public bool LerpRotation;
        /// <summary>
        /// Turn smoothly only while in view of the camera; off-screen pedestrians snap.
        /// </summary>
        public bool LerpRotationInView;
        public bool AlignYAxis;
        public float YAxisLerpSpeed;
        public NpcSkinType SkinType;
        public NpcRigType RigType;
    }
}
