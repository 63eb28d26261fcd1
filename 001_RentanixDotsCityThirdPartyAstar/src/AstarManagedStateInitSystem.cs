/*
 * Replaces ManagedStateInit with a ManagedState component on prefab entities, queuing both changes
 * on the begin-initialization command buffer. After any update that finds a match, the system
 * disables itself, so the swap runs once.
 */
using Pathfinding.ECS;
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    [UpdateInGroup(typeof(InitGroup))]
    [DisableAutoCreation]
    [RequireMatchingQueriesForUpdate]
    [Unity.Burst.BurstCompile]
    [DisableAutoTypeRegistration]
    public partial struct AstarManagedStateInitSystem : ISystem
    {
        void ISystem.OnUpdate(ref SystemState state)
        {
            var ecb = SystemAPI.GetSingleton<BeginInitializationEntityCommandBufferSystem.Singleton>().CreateCommandBuffer(state.WorldUnmanaged);
            bool any = false;

            // Prefabs are left out of queries by default, so IncludePrefab is needed for
            // WithAll<Prefab> to match anything.
            foreach (var (_, entity) in SystemAPI.Query<RefRO<ManagedStateInit>>().WithAll<Prefab>().WithOptions(EntityQueryOptions.IncludePrefab).WithEntityAccess())
            {
                any = true;
                ecb.RemoveComponent<ManagedStateInit>(entity);
                ecb.AddComponent(entity, new ManagedState());
            }

            if (any)
                state.Enabled = false;
        }
    }
}
