/*
 * Checks that a GameObject tied to a runtime entity moves smoothly between fixed steps toward its
 * entity's pose instead of jumping to it. A provider puts LocalTransform in the runtime entity's
 * component set. With EntityHybridTrackerRuntimeAuthoring on the same GameObject, the entity is
 * expected to gain InterpolateTransformDataNoPhysics within four frames.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Common.Authoring;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Baking
{
    public class InterpolationTests
    {
        public class MovingProvider : MonoBehaviour, IRuntimeEntityComponentSetProvider
        {
            public ComponentType[] GetComponentSet() => new ComponentType[] { typeof(LocalTransform) };
        }

        [Fact]
        public void GameObjectFollowsItsEntityInterpolatedBetweenFixedSteps()
        {
            using var city = new CityWorld();
            var authoring = CityWorld.Add<RuntimeEntityAuthoring>("Bus", a =>
            {
                a.gameObject.AddComponent<EntityHybridTrackerRuntimeAuthoring>();
                a.gameObject.AddComponent<MovingProvider>();
            });
            city.Frames(4, 1f / 120f);
            var manager = city.EntityManager;
            Assert.True(manager.HasComponent<InterpolateTransformDataNoPhysics>(authoring.Entity));

            // The entity jumps to x = 10 while the GameObject is still at x = 0. Over six frames
            // of 1/120 s, one frame must show x = 5, exactly halfway, and the last frame must
            // reach 10.
            manager.SetComponentData(authoring.Entity, LocalTransform.FromPositionRotation(new float3(10, 0, 0), quaternion.identity));
            var seen = new List<float>();
            for (int i = 0; i < 6; i++)
            {
                city.Frames(1, 1f / 120f);
                seen.Add(authoring.transform.position.x);
            }

            Assert.Contains(5f, seen);
            Assert.Equal(10f, seen[seen.Count - 1]);
        }
    }
}
