/*
 * Bakes three things onto one additional entity without a transform. The first is
 * StreamingLevelConfig, with the on/off flag and the squared in and out distances. The second is
 * RoadSceneData, holding the road subscene's GUID, so the subscene reference is reduced to a hash
 * at bake time. The third is a RoadStreamingConfig blob with the road streaming flag and the node
 * cell size.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Scenes;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Level.Streaming
{
    /// <summary>
    /// The streaming settings of the city: level sections in and out by distance (stored squared),
    /// road streaming and its node cell size, and the road's scene, which level streaming leaves alone.
    /// </summary>
    public class StreamingLevelConfigAuthoring : MonoBehaviour
    {
        [SerializeField] private bool streamingIsEnabled;
        /// <summary>
        /// The defaults of 150 and 200 bake as 22500 and 40000.
        /// </summary>
        [SerializeField, Min(0)] private float distanceForStreamingIn = 150f;
        [SerializeField, Min(0)] private float distanceForStreamingOut = 200f;
        [SerializeField] private bool roadStreamingIsEnabled;
        /// <summary>
        /// Min(1) keeps the inspector from setting a cell size below 1. The value is stored
        /// unsquared in the blob.
        /// </summary>
        [SerializeField, Min(1)] private float nodeCellSize = 100f;
        /// <summary>
        /// roadStreamingIsEnabled and nodeCellSize above have no public properties; only the
        /// inspector sets them.
        /// </summary>
        [SerializeField] private SubScene roadScene;

        public bool StreamingIsEnabled { get => streamingIsEnabled; set => streamingIsEnabled = value; }
        public float DistanceForStreamingIn { get => distanceForStreamingIn; set => distanceForStreamingIn = value; }
        public float DistanceForStreamingOut { get => distanceForStreamingOut; set => distanceForStreamingOut = value; }
        public SubScene RoadScene { get => roadScene; set => roadScene = value; }

        private class StreamingLevelConfigAuthoringBaker : Baker<StreamingLevelConfigAuthoring>
        {
            public override void Bake(StreamingLevelConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);

                AddComponent(entity, new StreamingLevelConfig
                {
                    StreamingIsEnabled = authoring.streamingIsEnabled,
                    DistanceForStreamingInSQ = authoring.distanceForStreamingIn * authoring.distanceForStreamingIn,
                    DistanceForStreamingOutSQ = authoring.distanceForStreamingOut * authoring.distanceForStreamingOut,
                });

                // With no road scene assigned, the hash is left at its default value.
                AddComponent(entity, new RoadSceneData { Hash128 = authoring.roadScene != null ? authoring.roadScene.SceneGUID : default });

                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<RoadStreamingConfig>();
                config.StreamingIsEnabled = authoring.roadStreamingIsEnabled;
                config.NodeCellSize = authoring.nodeCellSize;
                var blob = builder.CreateBlobAssetReference<RoadStreamingConfig>(Allocator.Persistent);
                // AddBlobAsset registers the blob with the baker for tracking.
                AddBlobAsset(ref blob, out _);
                AddComponent(entity, new RoadStreamingConfigReference { Config = blob });
            }
        }
    }
}
