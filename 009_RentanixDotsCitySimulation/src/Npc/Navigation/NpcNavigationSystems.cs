/*
 * Two Burst-compiled navigation systems that are left out of automatic world creation and type
 * registration and must be added explicitly. Each switches itself off in OnCreate, so neither
 * reaches an update while it stays disabled.
 */
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Npc.Navigation
{
    [BurstCompile]
    [UpdateInGroup(typeof(NavSimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct NavAgentNavigationSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            // With Enabled false the system takes no update until something sets Enabled back to
            // true.
            state.Enabled = false;
        }
    }

    [BurstCompile]
    [UpdateInGroup(typeof(NavSimulationGroup))]
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    public partial struct NavAgentPersistTargetListenerSystem : ISystem
    {
        private EntityQuery updateQuery;

        [BurstCompile]
        void ISystem.OnCreate(ref SystemState state)
        {
            state.Enabled = false;
        }
    }
}
