/*
 * Runs last in the post-baking group and after PedestrianNodeConversionSystem, so the tagged nodes
 * still exist while that system runs.
 */
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// Removes the baked nodes marked with DestroyNodeEditorTag (merged into another node).
    /// </summary>
    [RequireMatchingQueriesForUpdate]
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(PostBakingSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(PedestrianNodeConversionSystem))]
    public partial class DestroyNodeEditorSystem : SystemBase
    {
        protected override void OnUpdate()
        {
            // Destroying by query removes every tagged entity in one structural change;
            // RequireMatchingQueriesForUpdate skips the update when none exists.
            EntityManager.DestroyEntity(SystemAPI.QueryBuilder().WithAll<DestroyNodeEditorTag>().Build());
        }
    }
}
