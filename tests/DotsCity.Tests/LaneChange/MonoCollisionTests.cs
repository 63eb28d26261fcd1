/*
 * Checks that a hybrid car using hull physics backs off after driving into a wall, then drives on.
 * After the car has run for 30 frames, a 6 by 2 by 6 box collider is placed 10 m ahead of it. The
 * car's stuck info must enter collision avoidance, which gives it a reversing custom destination
 * more than 4 m behind the stop point and makes it ignore collisions. Once that destination is
 * removed, the state is back to default, the car is at least 1.5 m back, and within 60 frames it
 * moves forward again by over 0.5 m.
 */
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Car.CarEntityTests;

namespace DotsCity.Tests.LaneChange
{
    public class MonoCollisionTests
    {
        [Fact]
        public void AHybridCarStuckAgainstAWallBacksOffAndDrivesOn()
        {
            using var city = new CarCity(1);
            DotsCity.Player.TrafficScene.UseHullPhysics(Object.FindObjectsOfType<TrafficCarPoolGlobal>(true)[0]);
            // Waits until the single car exists and has a hull; the 30 frames after that let it
            // get moving before the wall appears.
            city.FramesUntil(() => city.Cars.Length == 1 && city.Hull(city.Cars[0]) != null);
            city.City.Frames(30);
            var car = city.Cars[0];
            var transform = city.Get<LocalTransform>(car);
            CityWorld.Add<BoxCollider>("Wall", wall =>
            {
                // The wall goes 10 m along the car's forward direction and is lifted 1 m, so the 2
                // m tall box spans upward from the car's height.
                wall.transform.position = transform.Position + transform.Forward() * 10 + new float3(0, 1, 0);
                wall.size = new Vector3(6f, 2f, 6f);
            });

            city.FramesUntil(() => city.Get<TrafficMonoStuckInfoComponent>(car).State == AvoidanceState.CollisionAvoidance, 1200);
            var stuckAt = city.Get<LocalTransform>(car);
            city.City.Frames(1);
            var manager = city.City.EntityManager;
            var back = manager.GetComponentData<TrafficCustomDestinationComponent>(car);
            Assert.True(back.ReverseMovement);
            // A negative dot product with the forward vector at the stop means the destination
            // lies behind the car; below -4 means more than 4 m back.
            Assert.True(math.dot(back.Destination - stuckAt.Position, stuckAt.Forward()) < -4);
            Assert.Equal(IgnoreType.Collision, city.Get<TrafficObstacleComponent>(car).IgnoreType);

            // It backs off to the point, then drives on.
            city.FramesUntil(() => !manager.HasComponent<TrafficCustomDestinationComponent>(car), 1200);
            var backedOff = city.Get<LocalTransform>(car).Position;
            Assert.Equal(AvoidanceState.Default, city.Get<TrafficMonoStuckInfoComponent>(car).State);
            Assert.True(math.dot(backedOff - stuckAt.Position, stuckAt.Forward()) < -1.5f);
            city.City.Frames(60);
            Assert.True(math.dot(city.Get<LocalTransform>(car).Position - backedOff, stuckAt.Forward()) > 0.5f);
        }
    }
}
