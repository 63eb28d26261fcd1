/*
 * Blob settings for triggers: capacity and cell size for a hash map, and an array of per-trigger
 * reset durations. A component references the blob.
 */
using Unity.Entities;
using UnityEngine;
using IComponentData = Unity.Entities.IComponentData;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public struct TriggerConfig
    {
        public int TriggerHashMapCapacity;
        public float TriggerHashMapCellSize;
        public BlobArray<TriggerDataConfig> TriggerDataConfigs;
    }

    /// <summary>
    /// Serializable so the struct can be edited in the Unity inspector, where Range keeps the
    /// duration between 0 and 600.
    /// </summary>
    [System.Serializable]
    public struct TriggerDataConfig
    {
        /// <summary>
        /// Trigger reset duration in seconds.
        /// </summary>
        [Range(0, 600)]
        public float ImpactTriggerDuration;
    }

    public struct TriggerConfigReference : IComponentData, IQueryTypeParameter
    {
        public BlobAssetReference<TriggerConfig> Config;
    }
}
