/*
 * Follows one car through a parking point node, from arrival to leaving again. A four-car city
 * gets parking and a ParkingPoint node at (17, 0, 10). The test waits for any car to carry the
 * parking process component, then checks that the car lines up with the node's pose, its engine is
 * off, the node records it as the car parked there and its idle state holds both the Parking and
 * IdleNode flags. It then checks that the car stays until its drawn timestamp, restarts, unlinks
 * from the node, frees the node's capacity and drives away.
 */
using System.Collections.Generic;
using System.Linq;
using DotsCity.Player;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Car.CarEntityTests;

namespace DotsCity.Tests.Traffic
{
    public class NodeArrivalTests
    {
        [Fact]
        public void ACarAlignsAtAParkingPointStopsItsEngineStaysItsDrawnTimeAndDrivesOff()
        {
            using var city = new CarCity(4, settings => TrafficScene.AddParking(settings.transform.parent), new List<(TrafficNodeType, Vector3)> { (TrafficNodeType.ParkingPoint, new Vector3(17, 0, 10)) });
            var car = Entity.Null;
            // The assignment inside the lambda leaves car set to the first car found with the
            // parking process, and the loop stops once that is not Entity.Null.
            city.FramesUntil(() => (car = city.Cars.FirstOrDefault(c => city.EntityManager.HasComponent<TrafficIdleParkingNodeProcessComponent>(c))) != Entity.Null);
            var node = city.Get<TrafficNodeLinkedComponent>(car).LinkedPlace;
            Assert.Equal(TrafficNodeType.ParkingPoint, city.Get<TrafficNodeSettingsComponent>(node).TrafficNodeType);
            var place = city.Get<LocalToWorld>(node);
            var pose = city.Get<LocalTransform>(car);
            // Aligned means within 0.1 m of the node's position and within 1 degree of its
            // rotation.
            Assert.True(math.distance(pose.Position, place.Position) < 0.1f);
            Assert.True(Quaternion.Angle(pose.Rotation, place.Rotation) < 1);
            Assert.False(city.EntityManager.HasComponent<CarEngineStartedTag>(car));
            Assert.Equal(car, city.Get<TrafficNodeCapacityComponent>(node).CarEntity);
            Assert.Equal(TrafficIdleState.Parking | TrafficIdleState.IdleNode, city.Get<TrafficStateComponent>(car).TrafficIdleState);

            city.City.Frames(2);
            var leaves = city.Get<TrafficIdleParkingNodeProcessComponent>(car).DeactivateTimestamp;
            // The drawn stay must end between 2.9 s and 6 s after the current time.
            Assert.InRange(leaves - Time.time, 2.9f, 6f);
            // The car leaves when its TrafficIdleTag is disabled, and that must not happen before
            // the timestamp.
            city.FramesUntil(() => !city.EntityManager.IsComponentEnabled<TrafficIdleTag>(car));
            Assert.True(Time.time >= leaves);
            Assert.True(city.EntityManager.HasComponent<CarEngineStartedTag>(car));
            Assert.False(city.EntityManager.HasComponent<TrafficNodeLinkedComponent>(car));
            Assert.Equal(Entity.Null, city.Get<TrafficNodeCapacityComponent>(node).CarEntity);

            city.City.Frames(120);
            // 120 frames after leaving, the car must be more than 1 m from the parking place.
            Assert.True(math.distance(city.Get<LocalTransform>(car).Position, place.Position) > 1);
        }
    }
}
