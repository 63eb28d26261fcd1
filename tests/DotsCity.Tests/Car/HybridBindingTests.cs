/*
 * Binds GameObjects to entities at run time through RuntimeEntityAuthoring and its list of hybrid
 * components. A binding service and the bootstrap are added first, then an NPC with an entity ID
 * and the player's car. After three frames each entity must carry the tags its hybrid components
 * add. Destroying the NPC's object must remove its ID from the service.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Core.Bootstrap;
using Rentanix.DotsCity.Simulation.Binding;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.General;
using Rentanix.DotsCity.Simulation.Hybrid;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Car
{
    public class HybridBindingTests
    {
        [Fact]
        public void GameObjectMadeEntityGetsItsHybridComponentsAndStaysBoundUntilTheObjectGoes()
        {
            using var city = new CityWorld();
            var service = CityWorld.Add<EntityBindingService>("Entity Binding Service");
            CityWorld.Add<SceneBootstrapBase>("Bootstrap");
            var npc = CityWorld.Add<RuntimeEntityAuthoring>("Hybrid NPC", authoring =>
            {
                authoring.HybridComponents.Add(ScriptableObject.CreateInstance<NpcHybridComponent>());
                authoring.HybridComponents.Add(ScriptableObject.CreateInstance<AgentColliderHybridComponent>());
                // The ID 42 is the key used later to look the entity up in the binding service.
                authoring.gameObject.AddComponent<EntityIDRuntimeAuthoring>().ID = 42;
            });
            var player = CityWorld.Add<RuntimeEntityAuthoring>("Player's Car", authoring =>
            {
                authoring.HybridComponents.Add(ScriptableObject.CreateInstance<PlayerCarHybridComponent>());
                authoring.HybridComponents.Add(ScriptableObject.CreateInstance<CustomRaycastTargetHybridComponent>());
            });
            city.Frames(3);

            // The player's car: a car and the player, an obstacle of type Player that raycasts may target.
            Assert.True(city.EntityManager.HasComponent<CarTag>(player.Entity));
            Assert.True(city.EntityManager.HasComponent<PlayerTag>(player.Entity));
            Assert.True(city.EntityManager.HasComponent<TrafficCustomRaycastTargetTag>(player.Entity));
            // PlayerCarHybridComponent makes the car both a car and the player, with obstacle type
            // Player, and CustomRaycastTargetHybridComponent adds the raycast target tag.
            Assert.Equal(TrafficObstacleType.Player, city.EntityManager.GetComponentData<TrafficObstacleTag>(player.Entity).ObstacleType);

            var entity = npc.Entity;
            Assert.True(city.EntityManager.HasComponent<NpcTag>(entity));
            Assert.True(city.EntityManager.HasComponent<AliveTag>(entity));
            Assert.Equal(NpcType.Npc, city.EntityManager.GetComponentData<NpcTypeComponent>(entity).Type);
            Assert.True(service.TryGetEntity(42, out var bound));
            Assert.Equal(entity, bound);
            // EntityIDInitTag is disabled once the ID has been registered.
            Assert.False(city.EntityManager.IsComponentEnabled<EntityIDInitTag>(entity));

            // Once the object is destroyed and three frames have passed, lookup by ID 42 fails.
            Object.Destroy(npc.gameObject);
            city.Frames(3);

            Assert.False(service.TryGetEntity(42, out _));
        }
    }
}
