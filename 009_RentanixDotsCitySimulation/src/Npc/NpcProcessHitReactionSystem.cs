/*
 * Hands pending hit reactions from living NPC entities to their GameObjects: each entity with the
 * hit-reaction tag enabled has the hit position and direction from its health data passed to an
 * INpcHitReaction on its Transform, if it has one, and the tag is then switched off so each hit is
 * handled once.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Npc
{
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [RequireMatchingQueriesForUpdate]
    [UpdateInGroup(typeof(StructuralSystemGroup))]
    public partial class NpcProcessHitReactionSystem : BeginSimulationSystemBase
    {
        protected override void OnUpdate()
        {
            var ecb = GetCommandBuffer();

            foreach (var (npcComponent, healthComponent, entity) in SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<Transform>, HealthComponent>()
                .WithAll<NpcTag, AliveTag, ProcessHitReactionTag>()
                .WithEntityAccess())
            {
                var transform = npcComponent.Value;
                var npcHitReaction = transform.GetComponent<INpcHitReaction>();
                npcHitReaction?.HandleHitReaction(healthComponent.HitPosition, healthComponent.HitDirection);

                // The tag is disabled through the command buffer rather than directly, since the
                // query is still being iterated.
                ecb.SetComponentEnabled<ProcessHitReactionTag>(entity, false);
            }

            AddCommandBufferForProducer();
        }
    }
}
