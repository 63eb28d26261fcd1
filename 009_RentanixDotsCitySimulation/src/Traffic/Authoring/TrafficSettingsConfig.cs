/*
 * Inspector asset holding traffic tuning values in the units its tooltips give; at bake time
 * TrafficSettingsAuthoring copies the speed, acceleration, braking and steering fields into a
 * blob.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    [CreateAssetMenu(menuName = "DotsCity/Traffic/Traffic Settings Config")]
    public class TrafficSettingsConfig : ScriptableObject
    {
        public EntityType EntityType = EntityType.PureEntityNoPhysics;

        [Tooltip("Car prefabs become simulation cars when the sub-scene is baked, or at run time")]
        public Rentanix.DotsCity.Core.EntityBakingType EntityBakingType = Rentanix.DotsCity.Core.EntityBakingType.SubSceneBaking;

        [Tooltip("Speed limit in km/h of lanes without their own")]
        public float DefaultLaneSpeed = 50;

        /// <summary>
        /// Baking divides this by 3.6, and the resulting m/s value also becomes the steering power
        /// curve's MaxSpeed.
        /// </summary>
        [Tooltip("Top speed of a car in km/h")]
        public float MaxCarSpeed = 60;

        [Tooltip("Acceleration in m/s2 at full throttle")]
        public float Acceleration = 3;

        [Tooltip("Deceleration in m/s2 at full brake")]
        public float BrakePower = 8;

        /// <summary>
        /// Range only clamps the Inspector slider; a value set from code is not clamped here.
        /// </summary>
        [Tooltip("Throttle share used to brake when over the speed limit"), Range(0, 1)]
        public float BrakingRate = 0.5f;

        [Tooltip("Turn rate in degrees per second at the speed of the curve's end")]
        public float RotationSpeed = 90;

        [Tooltip("Share of RotationSpeed from standstill (first) to top speed (last)")]
        public float[] RotationSpeedCurve = { 1f };

        [Tooltip("How cars find obstacles: by the car hash (CalculateOnly), also by box casts toward raycast targets (Hybrid), or by box casts alone (RaycastOnly)")]
        public DetectObstacleMode DetectObstacleMode = DetectObstacleMode.Hybrid;

        [Tooltip("Cars that block each other resolve it (TrafficCollisionConfigAuthoring's avoidance type, with the avoidance and custom destination configs)")]
        public bool AvoidanceSupport;

        /// <summary>
        /// This flag and LimitSteeringPower are copied unchanged into the settings blob.
        /// </summary>
        [Tooltip("Cars the game controls steer by the angle they have turned to rather than the desired one")]
        public bool UseSteeringDamping;

        [Tooltip("Cars the game controls use at most the steering power curve's share of full steering")]
        public bool LimitSteeringPower;

        /// <summary>
        /// Copied entry by entry into its own blob. The default single 1 gives the full steering
        /// share at every speed, and an empty array bakes an empty curve.
        /// </summary>
        [Tooltip("Share of full steering from standstill (first) to top speed (last)")]
        public float[] SteeringPowerCurve = { 1f };

        [Tooltip("Mono cars cast their wheel rays in one batch from their manager")]
        public bool JobSystem;
    }
}
