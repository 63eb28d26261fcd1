/*
 * Starts the ragdoll death of NPC or custom-ragdoll entities that carry the ragdoll activation
 * tag. The first time it sees such an entity, it marks the ragdoll as activated and stops copying
 * the entity transform to the GameObject. It then asks an INpcHitReaction on that GameObject, if
 * there is one, to play the death effect using the stored force direction.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// System to enable ragdoll action on NPC
    /// </summary>
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [RequireMatchingQueriesForUpdate]
    [UpdateInGroup(typeof(MainThreadInitGroup))]
    public partial class NpcRagdollSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            foreach (var (npcComponent, ragdollData, copyTransformToGameObject, entity) in
                     SystemAPI.Query<SystemAPI.ManagedAPI.UnityEngineComponent<Transform>, RefRW<RagdollComponent>, EnabledRefRW<CopyTransformToGameObject>>()
                        .WithAll<RagdollActivateEventTag>()
                        .WithAny<NpcTag, CustomRagdollTag>()
                        .WithEntityAccess())
            {
                ref var ragdollComponent = ref ragdollData.ValueRW;

                // The Activated flag makes this run only once per entity, even if the activation
                // tag stays on in later frames.
                if (!ragdollComponent.Activated)
                {
                    ragdollComponent.Activated = true;

                    // stop syncing the entity transform to the GameObject
                    copyTransformToGameObject.ValueRW = false;

                    var npcHitReaction = npcComponent.Value.GetComponent<INpcHitReaction>();
                    npcHitReaction?.ActivateDeathEffect(ragdollComponent.ForceDirection);
                }
            }
        }
    }
}
