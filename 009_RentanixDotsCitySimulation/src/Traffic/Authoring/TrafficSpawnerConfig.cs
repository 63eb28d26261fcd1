/*
 * Inspector asset for the traffic spawner; TrafficSpawnerSettingsAuthoring copies both values
 * unchanged into a TrafficSpawnerConfigBlob.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    [CreateAssetMenu(menuName = "DotsCity/Traffic/Traffic Spawner Config")]
    public class TrafficSpawnerConfig : ScriptableObject
    {
        [Tooltip("Cars spawned on the roads at start")]
        public int MaxCarsCount = 30;

        [Tooltip("Distance in metres between cars spawned on the same lane")]
        public float MinSpawnCarDistance = 20;
    }
}
