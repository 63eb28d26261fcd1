// Stand-in for Unity.Transforms (Unity engine): just what this project calls.
using Unity.Entities;
using Unity.Mathematics;

namespace Unity.Transforms
{
    public struct LocalTransform : IComponentData
    {
        public float3 Position;
        public float Scale;
        public quaternion Rotation;

        public static LocalTransform FromPositionRotation(float3 position, quaternion rotation) => new LocalTransform { Position = position, Scale = 1f, Rotation = rotation };
        public static LocalTransform FromPositionRotationScale(float3 position, quaternion rotation, float scale) => new LocalTransform { Position = position, Scale = scale, Rotation = rotation };

        public float3 Forward() => math.rotate(Rotation, new float3(0, 0, 1));
        public float3 Right() => math.rotate(Rotation, new float3(1, 0, 0));

        public float3 TransformPoint(float3 point) => Position + math.rotate(Rotation, point) * Scale;

        public LocalTransform RotateX(float angle) => FromPositionRotationScale(Position, math.mul(Rotation, quaternion.RotateX(angle)), Scale);
        public LocalTransform RotateY(float angle) => FromPositionRotationScale(Position, math.mul(Rotation, quaternion.RotateY(angle)), Scale);

        /// <summary>This transform applied on top of a parent's.</summary>
        internal LocalTransform TransformTransform(LocalTransform child) => FromPositionRotationScale(TransformPoint(child.Position), math.mul(Rotation, child.Rotation), Scale * child.Scale);
    }

    /// <summary>The world pose, kept here as position, rotation and scale.</summary>
    public struct LocalToWorld : IComponentData
    {
        /// <summary>
        /// World holds the pose as a LocalTransform; the engine's LocalToWorld component instead
        /// keeps a float4x4 Value matrix, which this stub does not have.
        /// </summary>
        internal LocalTransform World;

        public float3 Position => World.Position;
        public quaternion Rotation => World.Rotation;
        public float3 Forward => math.mul(World.Rotation, new float3(0, 0, 1));
        public float3 Right => math.mul(World.Rotation, new float3(1, 0, 0));
    }

    public struct Parent : IComponentData
    {
        public Entity Value;
    }

    /// <summary>The children of a parent entity, kept by the transform system.</summary>
    [InternalBufferCapacity(8)]
    public struct Child : IBufferElementData
    {
        public Entity Value;
    }

    public struct Static : IComponentData { }

    [UpdateInGroup(typeof(SimulationSystemGroup))]
    [UpdateAfter(typeof(FixedStepSimulationSystemGroup))]
    public class TransformSystemGroup : ComponentSystemGroup { }

    /// <summary>Keeps each parent's Child buffer, and computes LocalToWorld from LocalTransform, parents first.</summary>
    [UpdateInGroup(typeof(TransformSystemGroup))]
    public partial struct LocalToWorldSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            var manager = state.EntityManager;

            // Child buffers are rebuilt here from every Parent on each update; in the engine,
            // ParentSystem keeps them, and LocalToWorldSystem only reads them.
            foreach (var children in SystemAPI.Query<DynamicBuffer<Child>>())
            {
                children.Clear();
            }

            foreach (var (parent, entity) in SystemAPI.Query<Parent>().WithEntityAccess())
            {
                if (!manager.Exists(parent.Value)) continue;
                if (!manager.HasBuffer<Child>(parent.Value)) manager.AddBuffer<Child>(parent.Value);
                manager.GetBuffer<Child>(parent.Value).Add(new Child { Value = entity });
            }

            foreach (var (localToWorld, entity) in SystemAPI.Query<RefRW<LocalToWorld>>().WithAll<LocalTransform>().WithNone<Parent>().WithEntityAccess())
            {
                localToWorld.ValueRW.World = manager.GetComponentData<LocalTransform>(entity);
                UpdateChildren(manager, entity, localToWorld.ValueRO.World);
            }
        }

        private static void UpdateChildren(EntityManager manager, Entity parent, LocalTransform parentWorld)
        {
            if (!manager.HasBuffer<Child>(parent)) return;

            foreach (var child in manager.GetBuffer<Child>(parent))
            {
                if (!manager.HasComponent<LocalToWorld>(child.Value) || !manager.HasComponent<LocalTransform>(child.Value)) continue;

                var world = parentWorld.TransformTransform(manager.GetComponentData<LocalTransform>(child.Value));
                manager.SetComponentData(child.Value, new LocalToWorld { World = world });
                UpdateChildren(manager, child.Value, world);
            }
        }
    }
}
