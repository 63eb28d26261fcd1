/*
 * Bakes a per-object offset for NPC obstacle detection: the baker copies the serialized Z offset
 * into a TrafficNpcObstacleComponent on the dynamic entity.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficCarNpcObstacleOverride : MonoBehaviour
    {
        [Tooltip("Offset NPC detection along the Z-Axis")]
        [SerializeField, Range(-10f, 10f)] private float zOffset = 2f;

        private class TrafficCarNpcObstacleOverrideBaker : Baker<TrafficCarNpcObstacleOverride>
        {
            public override void Bake(TrafficCarNpcObstacleOverride authoring)
            {
                var entity = GetEntity(TransformUsageFlags.Dynamic);

                // The offset is copied unchanged, so the default of 2 becomes Offset = 2.
                AddComponent(entity, new TrafficNpcObstacleComponent
                {
                    Offset = authoring.zOffset
                });
            }
        }
    }
}
