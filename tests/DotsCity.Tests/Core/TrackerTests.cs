/*
 * Checks tracker entities in three cases. One follows its linked entity with an offset turned by
 * the link's rotation, and returns to the pool once the link is gone. One restricted to in-view
 * links is pooled while its link is out of view. Player trackers follow a player only while there
 * is exactly one. Pooling shows as an enabled PooledEventTag, which each tracker starts with
 * disabled.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.General;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class TrackerTests
    {
        /// <summary>
        /// Creates an entity with the given extra components, a LocalTransform at the given place
        /// and turn, and a LocalToWorld.
        /// </summary>
        private static Entity Moving(EntityManager manager, float3 position, quaternion rotation, params ComponentType[] extra)
        {
            var entity = manager.CreateEntity(extra);
            manager.AddComponentData(entity, LocalTransform.FromPositionRotation(position, rotation));
            manager.AddComponent<LocalToWorld>(entity);
            return entity;
        }

        [Fact]
        public void TrackerFollowsItsLinkWithTurnedOffsetAndGoesBackToPoolWhenLinkIsGone()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            // Turning 90 degrees about Y maps the offset (0, 0, 1) to (1, 0, 0), so the tracker
            // should end at (10 + 1, 0, 5) = (11, 0, 5).
            var linked = Moving(manager, new float3(10, 0, 5), quaternion.RotateY((float)System.Math.PI / 2));
            var tracker = Moving(manager, float3.zero, quaternion.identity, typeof(PooledEventTag));
            manager.SetComponentEnabled<PooledEventTag>(tracker, false);
            manager.AddComponentData(tracker, new EntityTrackerComponent { LinkedEntity = linked, HasOffset = true, Offset = new float3(0, 0, 1) });

            city.Frames(2);

            var position = manager.GetComponentData<LocalTransform>(tracker).Position;
            Assert.Equal(11f, position.x, 3);
            Assert.Equal(5f, position.z, 3);
            // While the link lives, the tracker stays out of the pool.
            Assert.False(manager.IsComponentEnabled<PooledEventTag>(tracker));

            // Destroying the link is the only change before the pool tag is expected to turn on.
            manager.DestroyEntity(linked);
            city.Frames(1);

            Assert.True(manager.IsComponentEnabled<PooledEventTag>(tracker));
        }

        [Fact]
        public void TrackerOnlyInViewIsPooledWhileItsLinkIsOutOfView()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            var linked = Moving(manager, new float3(3, 0, 0), quaternion.identity, typeof(InViewOfCameraTag));
            // The link exists but is marked out of view.
            manager.SetComponentEnabled<InViewOfCameraTag>(linked, false);
            var tracker = Moving(manager, float3.zero, quaternion.identity, typeof(PooledEventTag));
            manager.SetComponentEnabled<PooledEventTag>(tracker, false);
            manager.AddComponentData(tracker, new EntityTrackerComponent { LinkedEntity = linked, TrackOnlyInView = true });

            city.Frames(1);

            Assert.True(manager.IsComponentEnabled<PooledEventTag>(tracker));
            // x stays 0 instead of moving to the link's 3, so a pooled tracker is not moved.
            Assert.Equal(0f, manager.GetComponentData<LocalTransform>(tracker).Position.x);
        }

        [Fact]
        public void PlayerTrackersFollowTheOnePlayer()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            // The player's object (its entity made by RuntimeEntityAuthoring) carries its place to the entity.
            var player = DotsCity.Player.SoundScene.AddPlayer();
            player.transform.position = new UnityEngine.Vector3(4, 1, 2);
            var tracker = Moving(manager, float3.zero, quaternion.identity, typeof(PlayerTrackerTag));

            city.Frames(3);
            // The tracker takes exactly the player's position, (4, 1, 2).
            Assert.Equal(new float3(4, 1, 2), manager.GetComponentData<LocalTransform>(tracker).Position);

            // With two players there is no one player to follow, so the tracker stays put.
            DotsCity.Player.SoundScene.AddPlayer().transform.position = new UnityEngine.Vector3(-9, 0, 0);
            player.transform.position = new UnityEngine.Vector3(7, 0, 0);
            city.Frames(3);
            // The tracker is still at (4, 1, 2), not at the first player's new (7, 0, 0).
            Assert.Equal(new float3(4, 1, 2), manager.GetComponentData<LocalTransform>(tracker).Position);
        }
    }
}
