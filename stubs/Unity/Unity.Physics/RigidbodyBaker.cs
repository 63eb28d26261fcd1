// Stand-in for Unity.Physics (Unity engine): the baking of a sub-scene's Rigidbody (with its BoxCollider)
// into a physics body of world 0, as the physics package's bakers do.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Physics.Authoring
{
    internal class RigidbodyBaker : Baker<UnityEngine.Rigidbody>
    {
        public override void Bake(UnityEngine.Rigidbody authoring)
        {
            var entity = GetEntity(TransformUsageFlags.Dynamic);
            AddComponent(entity, new PhysicsVelocity());
            AddComponent(entity, new PhysicsMass { InverseMass = authoring.mass > 0 ? 1f / authoring.mass : 0f });
            AddComponent(entity, new PhysicsDamping { Linear = authoring.linearDamping });
            AddSharedComponent(entity, new PhysicsWorldIndex(0));

            var box = authoring.GetComponent<UnityEngine.BoxCollider>();
            if (box != null)
            {
                AddComponent(entity, new PhysicsCollider { Value = BoxCollider.Create(new BoxGeometry { Center = box.center, Orientation = quaternion.identity, Size = box.size }) });
            }
        }
    }
}
