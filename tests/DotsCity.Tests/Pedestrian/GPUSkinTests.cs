using System.Linq;
using Rentanix.AnimationBaker;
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
            var container = ScriptableObject.CreateInstance<CharacterAnimationContainer>();
            container.Skins.Add(new CharacterAnimationContainer.Skin { Bounds = new Bounds(new Vector3(0, 1, 0), new Vector3(1, 2, 1)) });
            CityWorld.Add<PedestrianCrowdSkinFactory>("Crowd Skins", f => f.CharacterAnimationContainer = container);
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
            Assert.Equal(1f, Get<RenderBounds>(city, pedestrian).Value.Extents.y);

            manager.SetComponentEnabled<InViewOfCameraTag>(pedestrian, false);
            city.Frames(2);
            Assert.False(manager.IsComponentEnabled<HasSkinTag>(pedestrian));
            Assert.False(manager.IsComponentEnabled<MaterialMeshInfo>(pedestrian));
            Assert.True(manager.IsComponentEnabled<GPUSkinTag>(pedestrian));
        }
    }
}
