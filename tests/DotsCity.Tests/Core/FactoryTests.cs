/*
 * Fills two factory pools from prefabs, then checks the pool sizes and the objects the factories
 * hand out.
 */
using Rentanix.DotsCity.Core;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class FactoryTests
    {
        public class Marker : MonoBehaviour { }

        public class MarkerFactory : SimpleFactoryBase<Marker> { }

        public class PropFactory : SimpleGameObjectFactoryBase { }

        /// <summary>
        /// Sets the private prefab and poolSize fields by reflection on the direct base type. This
        /// works only for factories that derive straight from the class declaring those fields.
        /// </summary>
        private static void Configure(Object factory, Object prefab, int poolSize)
        {
            var type = factory.GetType().BaseType;
            type.GetField("prefab", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(factory, prefab);
            type.GetField("poolSize", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(factory, poolSize);
        }

        [Fact]
        public void FactoriesFillTheirPoolAndHandObjectsOut()
        {
            using var city = new CityWorld();
            var markerPrefab = new GameObject("Marker").AddComponent<Marker>();
            var propPrefab = new GameObject("Bench");

            var markers = CityWorld.Add<MarkerFactory>("Markers", f => Configure(f, markerPrefab, 3));
            var props = CityWorld.Add<PropFactory>("Props", f => Configure(f, propPrefab, 2));

            // The pool is filled as soon as the factory is added, with one child per pooled
            // object.
            Assert.Equal(3, markers.transform.childCount);
            Assert.Equal(2, props.transform.childCount);

            var marker = markers.Get();
            // Get hands out an active copy, not the prefab itself.
            Assert.NotSame(markerPrefab, marker);
            Assert.True(marker.gameObject.activeSelf);

            var first = props.Get();
            var second = props.Get();
            var third = props.Get();
            Assert.NotSame(first, second);
            // A pool of two still yields a third object, so Get does not fail once the prepared
            // objects are used up.
            Assert.NotNull(third);
        }
    }
}
