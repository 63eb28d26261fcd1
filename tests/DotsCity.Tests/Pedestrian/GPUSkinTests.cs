using System.Linq;
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Unity.Rendering;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Pedestrian.PedestrianTests;

namespace DotsCity.Tests.Pedestrian
{
    public class GPUSkinTests
    {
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
            CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
            DotsCity.Player.RoadScene.Build().generator.CreateRoads(Road.RoadGenerationTests.City());
            city.Frames(60);

            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            Assert.True(manager.IsComponentEnabled<HasSkinTag>(pedestrian));
            Assert.True(manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            Assert.Equal(0.9f, Get<RenderBounds>(city, pedestrian).Value.Extents.y);

            manager.SetComponentEnabled<InViewOfCameraTag>(pedestrian, false);
            city.Frames(2);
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
            CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
            DotsCity.Player.RoadScene.Build().generator.CreateRoads(Road.RoadGenerationTests.City());
            city.Frames(60);

            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            Assert.True(manager.IsComponentEnabled<HybridLegacySkinTag>(pedestrian));
            Assert.False(manager.IsComponentEnabled<GPUSkinTag>(pedestrian) || manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            var skin = manager.GetComponentObject<Animator>(pedestrian);
            Assert.True(skin.GetCurrentAnimatorStateInfo(0).IsName("Walk"));

            manager.SetComponentEnabled<InViewOfCameraTag>(pedestrian, false);
            manager.SetComponentEnabled<InPermittedRangeTag>(pedestrian, true);
            city.Frames(2);
            Assert.False(manager.HasComponent<Animator>(pedestrian) || skin.gameObject.activeSelf);
            Assert.False(manager.IsComponentEnabled<HybridLegacySkinTag>(pedestrian));
            Assert.True(manager.IsComponentEnabled<GPUSkinTag>(pedestrian));
            Assert.Equal(Animator.StringToHash("Walking"), Get<SkinAnimatorData>(city, pedestrian).CurrentAnimationHash);

            manager.SetComponentEnabled<InViewOfCameraTag>(pedestrian, true);
            city.Frames(60);
            Assert.True(manager.IsComponentEnabled<HybridLegacySkinTag>(pedestrian));
            Assert.True(manager.GetComponentObject<Animator>(pedestrian).GetCurrentAnimatorStateInfo(0).IsName("Walk"));
        }
    }
}
