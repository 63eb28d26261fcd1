/*
 * Bakes how a car parks and how long it stays parked into a persistent blob on an additional
 * entity with no transform. Only the achieve distance is changed on the way, by squaring it.
 */
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Traffic.Authoring
{
    public class TrafficParkingConfigAuthoring : MonoBehaviour
    {
        [SerializeField, Tooltip("A car parking at a node first aligns itself with it")]
        private bool aligmentAtNode;

        [SerializeField, Tooltip("The min and max seconds a parked car stays")]
        private Vector2 idleDuration = new Vector2(5, 10);

        [SerializeField] private float rotationSpeed = 5f;
        [SerializeField] private bool precisePosition = true;
        [SerializeField] private float movementSpeed = 2f;
        [SerializeField] private float achieveDistance = 0.1f;
        [SerializeField, Tooltip("Degrees")] private float completeAngle = 1f;

        private class TrafficParkingConfigAuthoringBaker : Baker<TrafficParkingConfigAuthoring>
        {
            public override void Bake(TrafficParkingConfigAuthoring authoring)
            {
                var entity = CreateAdditionalEntity(TransformUsageFlags.None);
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficParkingConfig>();
                config.AligmentAtNode = authoring.aligmentAtNode;
                // The pair is copied as it stands, with x the minimum and y the maximum seconds: 5
                // and 10 by default.
                config.IdleDuration = authoring.idleDuration;
                config.RotationSpeed = authoring.rotationSpeed;
                config.PrecisePosition = authoring.precisePosition;
                config.MovementSpeed = authoring.movementSpeed;
                // Squared: the default 0.1 becomes 0.01, for comparison with squared distances.
                config.AchieveDistanceSQ = authoring.achieveDistance * authoring.achieveDistance;
                // The angle stays in degrees; no radian conversion happens here.
                config.CompleteAngle = authoring.completeAngle;
                AddComponent(entity, new TrafficParkingConfigReference { Config = builder.CreateBlobAssetReference<TrafficParkingConfig>(Allocator.Persistent) });
            }
        }
    }
}
