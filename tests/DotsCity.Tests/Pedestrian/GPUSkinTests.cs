/*
 * Checks how pedestrian skins react to the Player's culling. Culled builds a road city with the
 * culling sub-scene and the bootstrap, then steps frames until the single pedestrian spawns. It
 * moves the cull point onto that pedestrian, so every test starts with the pedestrian in view. The
 * tests then move the cull point away and back, and check which skin tags, MaterialMeshInfo and
 * Animator the pedestrian holds.
 */
using System.Linq;
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Mathematics;
using Unity.Rendering;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Pedestrian.PedestrianTests;

namespace DotsCity.Tests.Pedestrian
{
    public class GPUSkinTests
    {
        /// <summary>On the roads, the Player's culling (in view within 60 m of the cull point, culled beyond 100 m); the one pedestrian, with the cull point moved to it.</summary>
        private static Unity.Entities.Entity Culled(CityWorld city)
        {
            CityWorld.Add<Unity.Scenes.SubScene>("EntitySubScene", s => DotsCity.Player.CityPlayer.AddCulling(s.Content));
            CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
            DotsCity.Player.RoadScene.Build().generator.CreateRoads(Road.RoadGenerationTests.City());
            // Steps up to 60 frames until a pedestrian spawns; Single below fails if none or more
            // than one appeared.
            for (int i = 0; i < 60 && All<PedestrianMovementSettings>(city).Length == 0; i++) city.Frames(1);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            Level.LevelTests.MoveCullPoint(city, Get<Unity.Transforms.LocalTransform>(city, pedestrian).Position);
            // Sixty frames give the skin systems time to settle in view before the caller's
            // asserts.
            city.Frames(60);
            return pedestrian;
        }

        [Fact]
        public void GPUSkinsLoadTheirBoundsInViewAndUnloadOutOfView()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            DotsCity.Player.PedestrianScene.AddCrowdSkins();
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                p.MinPedestrianCount = 1;
                DotsCity.Player.RoadScene.SetField(p, "rigType", NpcRigType.PureGPU);
            });
            var pedestrian = Culled(city);
            Assert.True(manager.IsComponentEnabled<HasSkinTag>(pedestrian));
            Assert.True(manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            // In view, the loaded GPU skin gives RenderBounds a vertical half-extent of 0.9.
            Assert.Equal(0.9f, Get<RenderBounds>(city, pedestrian).Value.Extents.y);

            // Beyond the max range it is culled.
            Level.LevelTests.MoveCullPoint(city, new float3(1000, 0, 0));
            city.Frames(2);
            // Once culled, the skin flag and the render info are both disabled, but GPUSkinTag
            // stays enabled.
            Assert.False(manager.IsComponentEnabled<HasSkinTag>(pedestrian));
            Assert.False(manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            Assert.True(manager.IsComponentEnabled<GPUSkinTag>(pedestrian));
        }

        [Fact]
        public void HybridGPUPedestriansTakeAHybridSkinInViewAndGoBackToTheirGPUSkinOutOfView()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            var (factory, preset) = DotsCity.Player.PedestrianNodesScene.AddSkins();
            DotsCity.Player.PedestrianScene.AddCrowdSkins();
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                p.MinPedestrianCount = 1;
                DotsCity.Player.RoadScene.SetField(p, "rigType", NpcRigType.HybridAndGPU);
                DotsCity.Player.RoadScene.SetField(p, "pedestrianSkinFactory", factory);
                DotsCity.Player.RoadScene.SetField(p, "animatorDataPreset", preset);
            });
            var pedestrian = Culled(city);
            Assert.True(manager.IsComponentEnabled<HybridLegacySkinTag>(pedestrian));
            Assert.False(manager.IsComponentEnabled<GPUSkinTag>(pedestrian) || manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            var skin = manager.GetComponentObject<Animator>(pedestrian);
            Assert.True(skin.GetCurrentAnimatorStateInfo(0).IsName("Walk"));

            // 80 m away it is close to the cull point but out of view.
            var place = Get<Unity.Transforms.LocalTransform>(city, pedestrian).Position;
            // A distance of 80 m lies between the 60 m view range and the 100 m cull range. The
            // hybrid skin and its Animator are released, and the GPU skin takes over, playing its
            // own Walking animation hash.
            Level.LevelTests.MoveCullPoint(city, place + new float3(80, 0, 0));
            city.Frames(2);
            Assert.False(manager.HasComponent<Animator>(pedestrian) || skin.gameObject.activeSelf);
            Assert.False(manager.IsComponentEnabled<HybridLegacySkinTag>(pedestrian));
            Assert.True(manager.IsComponentEnabled<GPUSkinTag>(pedestrian) && manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            Assert.Equal(Animator.StringToHash("Walking"), Get<SkinAnimatorData>(city, pedestrian).CurrentAnimationHash);

            // With the cull point back on the pedestrian, 60 frames bring back a hybrid skin whose
            // Animator is again in Walk.
            Level.LevelTests.MoveCullPoint(city, place);
            city.Frames(60);
            Assert.True(manager.IsComponentEnabled<HybridLegacySkinTag>(pedestrian));
            Assert.True(manager.GetComponentObject<Animator>(pedestrian).GetCurrentAnimatorStateInfo(0).IsName("Walk"));
        }
    }
}
