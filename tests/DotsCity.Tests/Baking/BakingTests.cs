/*
 * Bakes small subscenes and checks what the culling setup gives static bodies, and what a linked
 * additional entity looks like. A local authoring type bakes BakingStaticPhysicsData and an
 * optional PoolableTag, and a CullSystemConfigAuthoring turns culling on or off. The assertions
 * then read the resulting tags, their enabled state and CullStateComponent. Bodies are told apart
 * by their x position; exact float matching works because the positions are whole numbers.
 */
using System.Linq;
using Rentanix.DotsCity.Common.Authoring;
using Rentanix.DotsCity.Core;
using Unity.Entities;
using Unity.Scenes;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Baking
{
    public class BakingTests
    {
        /// <summary>A static body that takes part in culling, as a scene's physics authoring bakes one.</summary>
        public class StaticBodyAuthoring : MonoBehaviour
        {
            /// <summary>
            /// Copied into BakingStaticPhysicsData, which the tests expect to be gone from the
            /// entity after baking.
            /// </summary>
            public bool PreinitEnabling;
            /// <summary>
            /// When true, the entity also gets PoolableTag; only the bin sets it.
            /// </summary>
            public bool Poolable;

            private class Baker : Baker<StaticBodyAuthoring>
            {
                public override void Bake(StaticBodyAuthoring authoring)
                {
                    // Dynamic usage keeps a LocalTransform on the entity, which At needs to find
                    // bodies by their x.
                    var entity = GetEntity(TransformUsageFlags.Dynamic);
                    AddComponent(entity, new BakingStaticPhysicsData { PreinitEnabling = authoring.PreinitEnabling });
                    if (authoring.Poolable) AddComponent<PoolableTag>(entity);
                }
            }
        }

        public class LinkedAuthoring : MonoBehaviour
        {
            private class Baker : Baker<LinkedAuthoring>
            {
                /// <summary>
                /// Requests an additional entity linked back to this GameObject; the last test
                /// checks the pair it produces.
                /// </summary>
                public override void Bake(LinkedAuthoring authoring) => this.CreateAdditionalEntityWithBakerRef(authoring.gameObject);
            }
        }

        /// <summary>
        /// Parents the object to the subscene content first, then sets the world position, so the
        /// given value holds in world space.
        /// </summary>
        private static GameObject Under(SubScene subScene, string name, Vector3 position)
        {
            var gameObject = new GameObject(name);
            gameObject.transform.SetParent(subScene.Content, false);
            gameObject.transform.position = position;
            return gameObject;
        }

        /// <summary>
        /// Builds three bodies next to a cull config whose HasCull comes from the argument: the
        /// wall with default flags, the pole with PreinitEnabling, and the bin with both
        /// PreinitEnabling and Poolable.
        /// </summary>
        private static SubScene LoadSubScene(bool hasCull)
        {
            return CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                Under(subScene, "Cull Config", Vector3.zero).AddComponent<CullSystemConfigAuthoring>().HasCull = hasCull;
                Under(subScene, "Wall", new Vector3(1, 0, 0)).AddComponent<StaticBodyAuthoring>();
                Under(subScene, "Pole", new Vector3(2, 0, 0)).AddComponent<StaticBodyAuthoring>().PreinitEnabling = true;
                var bin = Under(subScene, "Bin", new Vector3(3, 0, 0)).AddComponent<StaticBodyAuthoring>();
                bin.Poolable = true;
                bin.PreinitEnabling = true;
            });
        }

        /// <summary>
        /// Finds the one entity whose LocalTransform has exactly this x. Single throws if none
        /// match or if several do, as would happen if the cull config sat at a body's x.
        /// </summary>
        private static Entity At(EntityManager manager, float x) =>
            manager.CreateEntityQuery(typeof(LocalTransform)).ToEntityArray(Unity.Collections.Allocator.Temp).Single(e => manager.GetComponentData<LocalTransform>(e).Position.x == x);

        /// <summary>
        /// With culling on, the baking-only data is removed and the three bodies come out
        /// differently. The wall has InViewOfCameraTag but no PreInitInCameraTag and starts
        /// Uninitialized. The pole gets PreInitInCameraTag. The poolable bin starts CloseToCamera,
        /// with InPermittedRangeTag the only one of its cull tags enabled.
        /// </summary>
        [Fact]
        public void StaticBodiesGetTheCullSetAndTheirInitialStateAtBake()
        {
            using var city = new CityWorld();
            LoadSubScene(hasCull: true);
            var manager = city.EntityManager;
            var wall = At(manager, 1);
            var pole = At(manager, 2);
            var bin = At(manager, 3);

            Assert.False(manager.HasComponent<BakingStaticPhysicsData>(wall));
            Assert.True(manager.HasComponent<InViewOfCameraTag>(wall));
            Assert.False(manager.HasComponent<PreInitInCameraTag>(wall));
            Assert.True(manager.HasComponent<PreInitInCameraTag>(pole));

            Assert.Equal(CullState.Uninitialized, manager.GetComponentData<CullStateComponent>(wall).State);
            Assert.Equal(CullState.CloseToCamera, manager.GetComponentData<CullStateComponent>(bin).State);
            Assert.True(manager.IsComponentEnabled<InPermittedRangeTag>(bin));
            Assert.False(manager.IsComponentEnabled<InViewOfCameraTag>(bin));
            Assert.False(manager.IsComponentEnabled<CulledEventTag>(bin));
            Assert.False(manager.IsComponentEnabled<PreInitInCameraTag>(bin));
        }

        /// <summary>
        /// With culling off, every body starts InViewOfCamera with InPermittedRangeTag and
        /// CulledEventTag disabled. Even the pole, baked with PreinitEnabling, ends with
        /// PreInitInCameraTag disabled.
        /// </summary>
        [Fact]
        public void WithoutCullingEveryBodyStartsInView()
        {
            using var city = new CityWorld();
            LoadSubScene(hasCull: false);
            var manager = city.EntityManager;

            foreach (var x in new[] { 1f, 2f, 3f })
            {
                var entity = At(manager, x);
                Assert.Equal(CullState.InViewOfCamera, manager.GetComponentData<CullStateComponent>(entity).State);
                Assert.False(manager.IsComponentEnabled<InPermittedRangeTag>(entity));
                Assert.False(manager.IsComponentEnabled<CulledEventTag>(entity));
            }

            Assert.False(manager.IsComponentEnabled<PreInitInCameraTag>(At(manager, 2)));
        }

        /// <summary>
        /// The source entity ends with a BakerEntityRef to the additional entity and loses its
        /// LocalTransform. The additional entity carries the source's pose (x = 5) and a
        /// LocalToWorld. GetEntity must resolve both the source and the additional entity to the
        /// additional one.
        /// </summary>
        [Fact]
        public void BakerCreatesALinkedAdditionalEntityWithTheSourcePose()
        {
            using var city = new CityWorld();
            CityWorld.Add<SubScene>("EntitySubScene", subScene => Under(subScene, "Gate", new Vector3(5, 0, 7)).AddComponent<LinkedAuthoring>());
            var manager = city.EntityManager;

            var source = manager.CreateEntityQuery(typeof(BakerEntityRef)).GetSingletonEntity();
            var additional = manager.GetComponentData<BakerEntityRef>(source).LinkedEntity;

            Assert.Equal(additional, manager.GetEntity(source));
            Assert.Equal(additional, manager.GetEntity(additional));
            Assert.Equal(5f, manager.GetComponentData<LocalTransform>(additional).Position.x);
            Assert.True(manager.HasComponent<LocalToWorld>(additional));
            Assert.False(manager.HasComponent<LocalTransform>(source));
        }
    }
}
