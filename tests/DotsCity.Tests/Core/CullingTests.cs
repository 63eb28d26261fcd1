using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class CullingTests
    {
        private static readonly CullCameraSharedConfig Ranges = new CullCameraSharedConfig
        {
            VisibleDistanceSQ = 20 * 20,
            PreinitDistanceSQ = 40 * 40,
            MaxDistanceSQ = 100 * 100,
            BehindVisibleDistanceSQ = 5 * 5,
            BehindPreinitDistanceSQ = 7 * 7,
            BehindMaxDistanceSQ = 20 * 20,
        };

        private static Entity Culled(EntityManager manager, float3 position)
        {
            var entity = manager.CreateEntity(typeof(CullStateComponent), typeof(CulledEventTag), typeof(InPermittedRangeTag), typeof(InViewOfCameraTag), typeof(PreInitInCameraTag));
            manager.AddComponentData(entity, LocalTransform.FromPositionRotation(position, quaternion.identity));
            manager.AddSharedComponent(entity, Ranges);
            return entity;
        }

        private static void AssertState(EntityManager manager, Entity entity, CullState state)
        {
            Assert.Equal(state, manager.GetComponentData<CullStateComponent>(entity).State);
            Assert.Equal(state == CullState.Culled, manager.IsComponentEnabled<CulledEventTag>(entity));
            Assert.Equal(state == CullState.CloseToCamera, manager.IsComponentEnabled<InPermittedRangeTag>(entity));
            Assert.Equal(state == CullState.InViewOfCamera, manager.IsComponentEnabled<InViewOfCameraTag>(entity));
            Assert.Equal(state == CullState.PreInitInCamera, manager.IsComponentEnabled<PreInitInCameraTag>(entity));
        }

        [Fact]
        public void CameraAndDistanceSetEachEntitysStateAndOneMatchingTag()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            CityWorld.Add<Camera>("Main Camera", camera => camera.gameObject.tag = "MainCamera");
            CityWorld.Add<CullSystemConfigAuthoring>("Cull Config");
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var cullPoint = manager.CreateEntity(typeof(CullPointTag));
            manager.AddComponentData(cullPoint, LocalTransform.FromPositionRotation(float3.zero, quaternion.identity));

            var near = Culled(manager, new float3(0, 0, 10));
            var middle = Culled(manager, new float3(0, 0, 30));
            var far = Culled(manager, new float3(0, 0, 60));
            var beyond = Culled(manager, new float3(0, 0, 200));
            var behind = Culled(manager, new float3(0, 0, -6));

            city.Frames(2);

            AssertState(manager, near, CullState.InViewOfCamera);
            AssertState(manager, middle, CullState.PreInitInCamera);
            AssertState(manager, far, CullState.CloseToCamera);
            AssertState(manager, beyond, CullState.Culled);
            AssertState(manager, behind, CullState.PreInitInCamera);

            manager.SetComponentData(near, LocalTransform.FromPositionRotation(new float3(0, 0, 300), quaternion.identity));
            city.Frames(1);

            AssertState(manager, near, CullState.Culled);
        }
    }
}
