using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Npc
{
    /// <summary>
    /// The GameObject side of an NPC: plays its hit reaction and its death effect.
    /// </summary>
    public interface INpcHitReaction
    {
        void HandleHitReaction(float3 hitPosition, float3 hitDirection);

        void ActivateDeathEffect(float3 forceDirection);
    }
}
