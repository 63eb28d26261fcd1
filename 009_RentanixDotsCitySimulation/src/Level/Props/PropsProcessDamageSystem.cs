using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Level.Props
{
    /// <summary>
    /// A prop without lights that has just been damaged is marked damaged (light props are handled
    /// by LightPropDamageSystem).
    /// </summary>
    [BurstCompile]
    [DisableAutoCreation]
    [UpdateInGroup(typeof(LateEventGroup))]
    [UpdateAfter(typeof(PropsDamageSystem))]
    public partial struct PropsProcessDamageSystem : ISystem
    {
        public void OnUpdate(ref SystemState state)
        {
            state.Dependency = new ProcessDamageJob().Schedule(state.Dependency);
        }

        [WithNone(typeof(LightPropTag))]
        [WithPresent(typeof(PropsDamagedTag))]
        private partial struct ProcessDamageJob : IJobEntity
        {
            private void Execute(EnabledRefRW<PropsProcessDamageTag> propsProcessDamageTagRW, EnabledRefRW<PropsDamagedTag> propsDamagedTagRW)
            {
                propsProcessDamageTagRW.ValueRW = false;
                propsDamagedTagRW.ValueRW = true;
            }
        }
    }
}
