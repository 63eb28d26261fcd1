using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian.Components.Data;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    /// <summary>
    /// A pedestrian prefab: its collider radius and speeds. Baked, it is marked for the pedestrian baking systems
    /// that give it its runtime components.
    /// </summary>
    public class PedestrianAuthoring : MonoBehaviour
    {
        [SerializeField] private float colliderRadius = 0.3f;
        [SerializeField] private float walkingSpeed = 1.4f;
        [SerializeField] private float runningSpeed = 3.5f;
        [SerializeField] private float rotationSpeed = 10f;

        private class PedestrianAuthoringBaker : Baker<PedestrianAuthoring>
        {
            public override void Bake(PedestrianAuthoring authoring)
            {
                var entity = GetEntity(TransformUsageFlags.Dynamic);
                AddComponent<BakingTag>(entity);
                AddComponent<PedestrianEntityEditorBakingTag>(entity);
                AddComponent(entity, new CircleColliderComponent { Radius = authoring.colliderRadius });
                AddComponent(entity, new PedestrianMovementSettings { WalkingValue = authoring.walkingSpeed, RunningValue = authoring.runningSpeed, RotationSpeed = authoring.rotationSpeed });
            }
        }
    }
}
