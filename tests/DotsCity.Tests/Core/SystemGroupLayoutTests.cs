/*
 * Checks that the default world's system groups sit where their ordering attributes place them.
 * Children lists a group's managed members in update order. InOrder requires each expected type to
 * be present and to appear in the given relative order, with other systems allowed in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rentanix.DotsCity;
using Unity.Entities;
using Unity.Physics.Systems;
using Unity.Transforms;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class SystemGroupLayoutTests
    {
        /// <summary>
        /// Maps each handle in the group to the managed system that has that handle. Unmanaged
        /// systems have no managed match and are left out.
        /// </summary>
        private static List<Type> Children<TGroup>(World world) where TGroup : ComponentSystemGroup
        {
            var children = new List<Type>();
            foreach (SystemHandle handle in world.GetExistingSystemManaged<TGroup>().Systems)
            {
                var system = world.Systems.FirstOrDefault(candidate => candidate.SystemHandle == handle);
                if (system != null) children.Add(system.GetType());
            }

            return children;
        }

        private static void InOrder(List<Type> children, params Type[] expected)
        {
            // IndexOf gives -1 for a missing type, which the first assert rejects. The second
            // assert holds only if the indices already ascend: 2, 5, 9 passes, but 5, 2, 9 fails.
            var indices = expected.Select(type => children.IndexOf(type)).ToArray();
            Assert.DoesNotContain(-1, indices);
            Assert.Equal(indices.OrderBy(i => i), indices);
        }

        [Fact]
        public void DefaultWorldHoldsTheGroupsInAttributeOrder()
        {
            using var city = new CityWorld();
            var world = city.World;

            InOrder(Children<InitializationSystemGroup>(world), typeof(InitGroup), typeof(BeginInitializationEntityCommandBufferSystem), typeof(LateInitGroup), typeof(EndInitializationEntityCommandBufferSystem), typeof(BeforePhysXFixedStepGroup));
            InOrder(Children<InitGroup>(world), typeof(BeforeDestroyGroup), typeof(DestroyGroup), typeof(DummyGroup));
            InOrder(Children<SimulationSystemGroup>(world), typeof(BeginSimulationGroup), typeof(BeginSimulationEntityCommandBufferSystem), typeof(EarlySimulationGroup), typeof(FixedStepSimulationSystemGroup), typeof(BeforeTransformGroup), typeof(TransformSystemGroup), typeof(SimulationGroup), typeof(LateSimulationSystemGroup), typeof(EndSimulationEntityCommandBufferSystem));
            InOrder(Children<StructuralSystemGroup>(world), typeof(MainThreadEventGroup), typeof(MainThreadEventPlaybackGroup), typeof(CleanupGroup));
            InOrder(Children<EarlySimulationGroup>(world), typeof(PreEarlyJobGroup), typeof(EarlyJobGroup));
            // Only membership is checked for groups whose position among their siblings is not
            // asserted.
            Assert.Contains(typeof(CullSimulationGroup), Children<PreEarlyJobGroup>(world));
            InOrder(Children<FixedStepSimulationSystemGroup>(world), typeof(PhysicsSimGroup), typeof(PhysicsSystemGroup), typeof(PhysicsTriggerGroup));
            Assert.Contains(typeof(FixedStepGroup), Children<FixedStepSimulationSystemGroup>(world));
            InOrder(Children<PhysicsSystemGroup>(world), typeof(PhysicsInitializeGroup), typeof(RaycastGroup), typeof(PhysicsSimulationGroup));
            Assert.Contains(typeof(LateEventGroup), Children<LateSimulationGroup>(world));
            InOrder(Children<PresentationSystemGroup>(world), typeof(BeginPresentationGroup), typeof(BeginPresentationEntityCommandBufferSystem));
        }
    }
}
