/*
 * Tests the MonoBehaviour vehicles on a flat ground box. The cases are a SimpleVehicleController
 * settling and driving from a TrafficHybridInputControl, two simple cars against a
 * SimpleVehicleManager capacity of one, an ArcadeVehicleController whose wheel casts run through
 * the ArcadeVehicleManager job path, and the SpringMath force formulas. Each test builds
 * GameObjects with CityWorld.Add and sets the private capacity and trafficSettings fields by
 * reflection. It then steps frames and checks height, velocity and heading with the tolerances
 * shown.
 */
using System.Linq;
using System.Reflection;
using Rentanix.DotsCity.Simulation.Mono;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Mono
{
    public class MonoVehicleTests
    {
        // A ground box whose top face is at y = 0.
        private static BoxCollider Ground() => CityWorld.Add<BoxCollider>("Ground", ground =>
        {
            // The box is 500 wide and deep and centred 0.5 below the origin, so it reaches 250 m
            // from the origin in x and z.
            ground.size = new Vector3(500f, 1f, 500f);
            ground.center = new Vector3(0f, -0.5f, 0f);
        });

        [Fact]
        public void SimpleCarLandsOnTheGroundAtTheOriginAndDrivesFromItsInput()
        {
            using var city = new CityWorld();
            Ground();
            TrafficHybridInputControl input = null;
            var car = CityWorld.Add<SimpleVehicleController>("Car", c =>
            {
                // Layer mask 1 selects only layer 0, the default layer new GameObjects are on,
                // which includes the ground.
                c.groundLayers = 1;
                c.groundCheckOffset = new Vector3(0f, 0.3f, 0f);
                // The car starts 0.2 above the ground, so it drops and comes to rest within the
                // 150 frames.
                c.transform.position = new Vector3(0f, 0.2f, 0f);
                c.GetComponent<Rigidbody>().mass = 1200f;
                var box = c.gameObject.AddComponent<BoxCollider>();
                box.size = new Vector3(1.8f, 1.5f, 4f);
                box.center = new Vector3(0f, 0.75f, 0f);
                input = c.gameObject.AddComponent<TrafficHybridInputControl>();
            });

            city.Frames(150);
            // Resting at the world origin: its ground ray hits exactly (0, 0, 0).
            Assert.Equal(0f, car.transform.position.y, 2);
            Assert.True(car.IsGrounded);

            input.Throttle = 1f;
            city.Frames(60);
            var rb = car.GetComponent<Rigidbody>();
            // 0.3 m/s more each of the 50 physics steps.
            Assert.Equal(15f, rb.linearVelocity.z, 0);
            // At 0.3 m/s per step over 50 steps of the default 0.02 s, the car averages 7.5 m/s
            // for 1 s, about 7.5 m, inside 6 to 9.
            Assert.InRange(car.transform.position.z, 6f, 9f);
            Assert.Equal(0f, car.transform.position.y, 2);

            input.Throttle = 0f;
            input.Steering = 1f;
            city.Frames(30);
            // A forward x above 0.3 means the car has turned toward +x, its right, by more than
            // about 17 degrees.
            Assert.True(car.transform.forward.x > 0.3f);
        }

        [Fact]
        public void SimpleCarsBeyondTheManagersCapacityAllStillDrive()
        {
            using var city = new CityWorld();
            Ground();
            CityWorld.Add<SimpleVehicleManager>("Simple Vehicle Manager", m => typeof(SimpleVehicleManager)
                .GetField("capacity", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(m, 1));
            // The two cars start 10 m apart at x = -5 and 5, so their 1.8 m wide boxes never
            // touch, and both start at full throttle.
            var cars = new[] { -5f, 5f }.Select(x => CityWorld.Add<SimpleVehicleController>("Car", c =>
            {
                c.groundLayers = 1;
                c.transform.position = new Vector3(x, 0.2f, 0f);
                c.GetComponent<Rigidbody>().mass = 1200f;
                var box = c.gameObject.AddComponent<BoxCollider>();
                box.size = new Vector3(1.8f, 1.5f, 4f);
                box.center = new Vector3(0f, 0.75f, 0f);
                c.gameObject.AddComponent<TrafficHybridInputControl>().Throttle = 1f;
            })).ToList();

            city.Frames(60);

            // Two cars for a capacity of one: both still get their ground ray and their throttle.
            Assert.All(cars, car => Assert.True(car.GetComponent<Rigidbody>().linearVelocity.z > 5f));
        }

        [Fact]
        public void ArcadeManagerCastsEveryWheelInOneBatchAndTheCarRestsOnItsSprings()
        {
            using var city = new CityWorld();
            var ground = Ground();
            var config = ScriptableObject.CreateInstance<TrafficSettingsConfig>();
            // With JobSystem on, the arcade manager must use its job path, which car.JobManager
            // confirms after the frames.
            config.JobSystem = true;
            var settings = CityWorld.Add<TrafficSettings>("Traffic Settings", s => s.TrafficSettingsConfig = config);
            // trafficSettings is private, so it is set by reflection to the settings object that
            // holds the config.
            CityWorld.Add<ArcadeVehicleManager>("Arcade Vehicle Manager", m => typeof(ArcadeVehicleManager)
                .GetField("trafficSettings", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(m, settings));
            TrafficHybridInputControl input = null;
            var car = CityWorld.Add<ArcadeVehicleController>("Arcade Car", c =>
            {
                c.transform.position = new Vector3(10f, 0.8f, 0f);
                c.GetComponent<Rigidbody>().mass = 1000f;
                var box = c.gameObject.AddComponent<BoxCollider>();
                box.size = new Vector3(1.8f, 1f, 4f);
                box.center = new Vector3(0f, 0.5f, 0f);
                // Four wheels at x of plus or minus 0.8 and z of plus or minus 1.3, with their
                // spring origins at the car's base.
                foreach (var x in new[] { -0.8f, 0.8f })
                {
                    foreach (var z in new[] { -1.3f, 1.3f })
                    {
                        c.AllWheels.Add(new ArcadeWheelData { SpringOriginLocalPos = new Vector3(x, 0f, z) });
                    }
                }

                input = c.gameObject.AddComponent<TrafficHybridInputControl>();
            });

            city.Frames(180);
            Assert.True(car.JobManager);
            // Each spring carries a quarter of the weight: 1000 * 9.81 / 4 / 20000 = 0.123 m of compression.
            foreach (var wheel in car.AllWheels)
            {
                Assert.Same(ground, wheel.Hit.collider);
                // The expected length of 0.377 is 0.5 less the 0.123 compression, checked to two
                // decimals for every wheel.
                Assert.Equal(0.377f, wheel.SpringLength, 2);
            }

            // The body height is checked again under throttle, so driving must leave the car at
            // the same ride height.
            Assert.Equal(0.677f, car.transform.position.y, 2);

            input.Throttle = 1f;
            city.Frames(60);
            // After 60 frames at full throttle, the car must be at 5 m/s to one decimal.
            Assert.Equal(5f, car.GetComponent<Rigidbody>().linearVelocity.z, 1);
            Assert.Equal(0.677f, car.transform.position.y, 2);
        }

        [Fact]
        public void SpringPushesOutWhenCompressedAndItsDamperHoldsBackLengthening()
        {
            // The spring formula gives (0.5 - 0.3) * 100 = 20, an outward push for a spring
            // shorter than 0.5.
            Assert.Equal(20f, SpringMath.CalculateForce(0.3f, 0.5f, 100f), 4);
            // The damped form subtracts the velocity of 2 times a damping of 50, so a lengthening
            // spring gets 20 - 100 = -80.
            Assert.Equal(20f - 2f * 50f, SpringMath.CalculateForceDamped(0.3f, 2f, 0.5f, 100f, 50f), 4);
        }
    }
}
