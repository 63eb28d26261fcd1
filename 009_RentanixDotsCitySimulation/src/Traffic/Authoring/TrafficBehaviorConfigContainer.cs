/*
 * Defines an editable asset that holds a list of weighted driver-behavior presets and a switch for
 * using them. The authoring baker copies this data into a blob. Each preset pairs a selection
 * weight with Vector2 min/max ranges for tailgating, acceleration, speeding, idle start delay,
 * lane-change timing and approach distances. The list starts with four presets whose weights total
 * 0.85, and nothing requires the weights to sum to one.
 */
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    [CreateAssetMenu(fileName = "TrafficBehaviorConfig", menuName = "Rentanix/City/Configs/Level/Traffic/TrafficBehaviorConfig")]
    public class TrafficBehaviorConfigContainer : ScriptableObject
    {
        [DocLinker("https://traffic-docs.example/en/latest/trafficCarConfigs.html#traffic-behavior-config")]
        [SerializeField] private string link;

        /// <summary>
        /// When false, the baker writes CustomBehavior as false, but the list entries are still
        /// baked.
        /// </summary>
        [SerializeField] private bool useRandomBehavior;

        /// <summary>
        /// EnableIf only affects editing in the inspector; the list exists and is baked whether or
        /// not it is enabled.
        /// </summary>
        [EnableIf("useRandomBehavior")]
        [SerializeField]
        private List<TrafficBehaviorData> behaviors = new List<TrafficBehaviorData>()
        {
            new TrafficBehaviorData()
            {
                // This preset carries the largest default weight, 0.5 of the 0.85 total. Its
                // multipliers are fixed at 1 and its lane-change range is zero.
                Name = "Default",
                Weight = 0.5f,
                TailgateRate = new Vector2(1,1),
                AccelerationRate = new Vector2(0, 0),
                SpeedingRate = new Vector2(1,1),
                IdleInputDuration = new Vector2(0, 1),
                RandomChangeLaneDuration = new Vector2(0, 0f),
                ApproachDistanceRate = new Vector2(1,1),
                ApproachDistanceRateSoft = new Vector2(1,1),
            },
            new TrafficBehaviorData()
            {
                Name = "Considerateness",
                Weight = 0.2f,
                TailgateRate = new Vector2(0.9f,1.2f),
                AccelerationRate = new Vector2(2, 5),
                SpeedingRate = new Vector2(0.9f,1.1f),
                IdleInputDuration = new Vector2(0, 2),
                RandomChangeLaneDuration = new Vector2(20, 30f),
                ApproachDistanceRate = new Vector2(0.7f,1f),
                ApproachDistanceRateSoft = new Vector2(0.7f,1f),
            },
            new TrafficBehaviorData()
            {
                Name = "Passive",
                Weight = 0.1f,
                TailgateRate = new Vector2(1f,1.5f),
                AccelerationRate = new Vector2(1, 2),
                SpeedingRate = new Vector2(0.7f,0.9f),
                IdleInputDuration = new Vector2(2, 4),
                RandomChangeLaneDuration = new Vector2(0, 0),
                ApproachDistanceRate = new Vector2(1f,1.5f),
                ApproachDistanceRateSoft = new Vector2(1f,1.5f),
            },
            new TrafficBehaviorData()
            {
                Name = "Aggresive",
                Weight = 0.05f,
                TailgateRate = new Vector2(0.5f,0.9f),
                AccelerationRate = new Vector2(5, 10),
                SpeedingRate = new Vector2(1.1f,1.4f),
                IdleInputDuration = new Vector2(0, 0),
                RandomChangeLaneDuration = new Vector2(5, 10),
                ApproachDistanceRate = new Vector2(0.2f,0.5f),
                ApproachDistanceRateSoft = new Vector2(0.2f,0.5f),
            },
        };

        /// <summary>
        /// The setter writes the asset field directly, so a baked blob reflects only the value
        /// present when baking ran.
        /// </summary>
        public bool UseRandomBehavior { get => useRandomBehavior; set => useRandomBehavior = value; }
        /// <summary>
        /// Returns the live list, not a copy, so callers that modify it change the asset's data.
        /// </summary>
        public List<TrafficBehaviorData> Behaviors { get => behaviors; }

        /// <summary>
        /// Marked serializable so Unity stores entries inline in the asset and shows them in the
        /// list inspector.
        /// </summary>
        [System.Serializable]
        public class TrafficBehaviorData
        {
            public string Name;

            /// <summary>
            /// Range limits inspector input to 0–1; weights assigned from code are not clamped.
            /// </summary>
            [Range(0, 1)]
            public float Weight = 1f;

            /// <summary>
            /// Each Vector2 is a min/max pair with x as the lower bound and y as the upper, so
            /// (1,1) pins the value at 1. For a MaxDistanceToObstacle of 10, the Aggresive preset's
            /// 0.5 to 0.9 range gives 5 to 9.
            /// </summary>
            [Tooltip("Tailgate rate. Used with ObstacleConfig MaxDistanceToObstacle = MaxDistanceToObstacle * TailgateRate")]
            [MinMaxSlider(0, 3)]
            public Vector2 TailgateRate = new Vector2(1, 1);

            /// <summary>
            /// Unlike the rate fields, this has no initializer and so starts at (0,0).
            /// </summary>
            [Tooltip("Input acceleration speed")]
            [MinMaxSlider(0, 20)]
            public Vector2 AccelerationRate;

            [Tooltip("Degree of deviation from the speed limit")]
            [MinMaxSlider(0, 2)]
            public Vector2 SpeedingRate = new Vector2(1, 1);

            [Tooltip("Idle time before starting movement")]
            [MinMaxSlider(0, 10)]
            public Vector2 IdleInputDuration;

            /// <summary>
            /// Baked as ChangeLaneDuration. The Default and Passive presets use (0,0), which leaves
            /// this range at zero.
            /// </summary>
            [Tooltip("Frequency of random lane changes")]
            [MinMaxSlider(0, 20)]
            public Vector2 RandomChangeLaneDuration;

            /// <summary>
            /// For an ApproachDistance of 8 and a range of 0.7 to 1, the scaled distance falls
            /// between 5.6 and 8.
            /// </summary>
            [Tooltip("Approach distance rate. Used with ObstacleConfig ApproachDistance = ApproachDistance * ApproachDistanceRate")]
            [MinMaxSlider(0, 2)]
            public Vector2 ApproachDistanceRate = new Vector2(1, 1);

            [Tooltip("Approach distance rate soft. Used with ObstacleConfig ApproachDistanceSoft = ApproachDistanceSoft * ApproachDistanceRateSoft")]
            [MinMaxSlider(0, 2)]
            public Vector2 ApproachDistanceRateSoft = new Vector2(1, 1);
        }
    }
}
