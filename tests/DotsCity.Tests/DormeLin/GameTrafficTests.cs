/*
 * Checks the game-side traffic layer on a generated city with six cars. Zone watchers report each
 * car once per entry into an area. The traffic manager caps the number of driving cars at a
 * density by pooling the rest, and refills from the pool. Each zone test adds the main thread
 * dispatcher before creating its watcher.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin;
using DotsCity.Tests.Road;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.ThirdParty.DormeLin;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace DotsCity.Tests.DormeLin
{
    public class GameTrafficTests
    {
        [Fact]
        public void AZoneWatcherReportsTheCarsThatEnterIt()
        {
            using var traffic = new Traffic.TrafficTests.TrafficCity(6, RoadGenerationTests.City());
            CityWorld.Add<UnityMainThreadDispatcher>("Main Thread Dispatcher");
            var entered = new List<Entity>();
            // Watches a 15 m radius around (50, 0, 10) and appends each reported car to the list.
            TrafficPositionQueryManager.instance.CreateZoneWatcher(new float3(50, 0, 10), 15, entered.Add);

            traffic.City.Frames(240);

            Assert.NotEmpty(entered);
            // The looser 40 m bound leaves room for a car to drive on after it was reported.
            Assert.All(entered, car => Assert.True(math.distance(traffic.Get<Unity.Transforms.LocalTransform>(car).Position, new float3(50, 0, 10)) < 40));
            // Over these frames, each car is reported at most once.
            Assert.Equal(entered.Count, entered.Distinct().Count());
        }

        [Fact]
        public void ACarNoLongerFoundInAZoneLeavesItAndIsReportedAgainWhenItIsFoundThereOnceMore()
        {
            using var traffic = new Traffic.TrafficTests.TrafficCity(6, RoadGenerationTests.City());
            CityWorld.Add<UnityMainThreadDispatcher>("Main Thread Dispatcher");
            var entered = new List<Entity>();
            // A 150 m zone around (10, 0, 10) catches a car soon. Frames run one at a time so the
            // loop stops at the first report.
            TrafficPositionQueryManager.instance.CreateZoneWatcher(new float3(10, 0, 10), 150, entered.Add);
            for (int i = 0; i < 240 && entered.Count == 0; i++) traffic.City.Frames(1);
            Assert.NotEmpty(entered);
            var car = entered[0];

            // Cars the player spawned are not scanned, so the car is no longer found in the zone.
            traffic.City.EntityManager.AddComponent<UserSpawnedVehicleTag>(car);
            traffic.City.Frames(70);
            traffic.City.EntityManager.RemoveComponent<UserSpawnedVehicleTag>(car);
            traffic.City.Frames(70);

            // Two reports: the first entry, and the re-entry after the tag is removed.
            Assert.Equal(2, entered.Count(c => c == car));
        }

        [Fact]
        public void TrafficDensityPoolsTheCarsPastTheCountAndRefillsFromThePool()
        {
            using var traffic = new Traffic.TrafficTests.TrafficCity(6, RoadGenerationTests.City());
            var settings = CityWorld.Add<TrafficSpawnerSettingsAuthoring>("Traffic Spawner Settings");
            var manager = CityWorld.Add<TrafficManager>("Traffic Manager", m => m.settings = settings);
            traffic.City.Frames(3);
            var entityManager = traffic.City.EntityManager;
            // A car counts as driving while its pool tag is off.
            Entity[] Driving() => traffic.Cars.Where(c => !entityManager.IsComponentEnabled<PooledEventTag>(c)).ToArray();

            manager.SetTrafficDensity(2);

            Assert.Equal(2, Driving().Length);
            traffic.City.Frames(10);
            manager.SetTrafficDensity(5);
            Assert.Equal(5, Driving().Length);
            // All six cars still exist, so raising the density drew cars from the pool rather than
            // creating new ones.
            Assert.Equal(6, traffic.Cars.Length);

            // Pooling one car by hand drops the count to four, and ForceSpawn brings it back to
            // five.
            entityManager.SetComponentEnabled<PooledEventTag>(Driving()[0], true);
            manager.ForceSpawn();
            Assert.Equal(5, Driving().Length);
        }
    }
}
