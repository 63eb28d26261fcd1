using Unity.Collections;
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Hands every entity with the cull component set (baked or made at run time, prefabs included)
    /// the scene's camera culling ranges (CullSystemConfigAuthoring) as its CullCameraSharedConfig,
    /// which the culling systems read. Without culling (HasCull off) entities keep their baked state.
    /// </summary>
    [UpdateInGroup(typeof(CullSimulationGroup), OrderFirst = true)]
    public partial struct CullCameraSharedConfigSystem : ISystem
    {
        private EntityQuery withoutConfigQuery;

        public void OnCreate(ref SystemState state)
        {
            withoutConfigQuery = SystemAPI.QueryBuilder().WithAll<CullStateComponent>().WithNone<CullCameraSharedConfig>().WithOptions(EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities).Build();
            state.RequireForUpdate(withoutConfigQuery);
            state.RequireForUpdate<CullSystemConfigReference>();
        }

        public void OnUpdate(ref SystemState state)
        {
            ref var config = ref SystemAPI.GetSingleton<CullSystemConfigReference>().Config.Value;

            if (!config.HasCull)
            {
                return;
            }

            foreach (var entity in withoutConfigQuery.ToEntityArray(Allocator.Temp))
            {
                state.EntityManager.AddSharedComponent(entity, config.CameraConfig);
            }
        }
    }
}
