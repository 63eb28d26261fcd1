/*
 * Checks that config authorings and runtime entity authorings create their entities on the first
 * frame, not when they are added. It also checks that a provider on the object supplies the
 * entity's component set and initial values.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class RuntimeEntityTests
    {
        public struct SpeedConfig : IComponentData
        {
            public float Value;
        }

        public class SpeedConfigAuthoring : RuntimeEntityConfig
        {
            public float Speed;

            /// <summary>
            /// Copies the authored Speed into a SpeedConfig on the config entity.
            /// </summary>
            protected override void ConvertInternal(Entity entity, EntityManager dstManager) => dstManager.AddComponentData(entity, new SpeedConfig { Value = Speed });
        }

        public class SpeedProvider : MonoBehaviour, IRuntimeEntityComponentSetProvider, IRuntimeInitEntity
        {
            /// <summary>
            /// This is the component set the car entity is created with. The tracker component
            /// tells it apart from the config entity, which also carries SpeedConfig.
            /// </summary>
            public ComponentType[] GetComponentSet() => new ComponentType[] { typeof(SpeedConfig), typeof(EntityTrackerComponent) };

            /// <summary>
            /// Fills SpeedConfig from the root's x position, which is 7 in the test.
            /// </summary>
            public void Initialize(EntityManager entityManager, GameObject root, Entity entity) => entityManager.SetComponentData(entity, new SpeedConfig { Value = root.transform.position.x });
        }

        [Fact]
        public void ConfigEntitiesAndGameObjectEntitiesAreCreatedAtStart()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            CityWorld.Add<SpeedConfigAuthoring>("Speed Config", c => c.Speed = 12);
            var authoring = CityWorld.Add<RuntimeEntityAuthoring>("Car", a =>
            {
                a.gameObject.AddComponent<SpeedProvider>();
                a.transform.position = new Vector3(7, 0, 0);
            });

            // No entity carries SpeedConfig before the first frame.
            Assert.Equal(0, manager.CreateEntityQuery(typeof(SpeedConfig)).CalculateEntityCount());

            city.Frames(1);

            // Excluding the tracker leaves only the config entity, so GetSingleton finds exactly
            // one match.
            var configs = manager.CreateEntityQuery(typeof(SpeedConfig), ComponentType.Exclude<EntityTrackerComponent>());
            Assert.Equal(12f, configs.GetSingleton<SpeedConfig>().Value);
            Assert.True(manager.HasComponent<EntityTrackerComponent>(authoring.Entity));
            Assert.Equal(7f, manager.GetComponentData<SpeedConfig>(authoring.Entity).Value);
        }
    }
}
