/*
 * Keeps one DriverStatsComponent singleton holding counts of vehicles by driver behaviour.
 * OnCreate makes the singleton if it is absent, so that GetSingletonRW in OnUpdate can find it.
 * Each OnUpdate zeroes the counts and tallies each entity matched with DriverBehaviourComponent on
 * the main thread.
 */
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Unity.Burst.Intrinsics;
using Unity.Entities;
using Unity.Entities.Graphics;
using Unity.Mathematics;
using Unity.Transforms;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.System
{
    [UpdateInGroup(typeof(SimulationSystemGroup))]
    public partial class DriverBehaviourStatsSystem : SystemBase
    {
        [UnityEngine.Scripting.Preserve]
        protected override void OnCreate()
        {
            bool createStats = false;

            if (!SystemAPI.HasSingleton<DriverStatsComponent>())
            {
                createStats = true;
            }

            if (createStats)
            {
                EntityManager.CreateSingleton(new DriverStatsComponent());
            }
        }

        [UnityEngine.Scripting.Preserve]
        protected override void OnUpdate()
        {
            var stats = SystemAPI.GetSingletonRW<DriverStatsComponent>();
            // Resetting first keeps the counts from adding up across updates.
            stats.ValueRW = new DriverStatsComponent();

            // Run executes immediately on the main thread, so the lambda can write the captured
            // singleton directly.
            Entities.ForEach((in DriverBehaviourComponent driverBehaviour) =>
            {
                // A driver who is both a speeder and drunk adds one to the total and to each of
                // those counters.
                stats.ValueRW.TotalVehiclesCount++;
                
                if (driverBehaviour.IsSpeeder)
                {
                    stats.ValueRW.SpeederCount++;
                }
                
                if (driverBehaviour.IsTailgater)
                {
                    stats.ValueRW.TailgaterCount++;
                }
                
                if (driverBehaviour.IsPhoneUser)
                {
                    stats.ValueRW.PhoneUserCount++;
                }
                
                if (driverBehaviour.IsDrunk)
                {
                    stats.ValueRW.DrunkCount++;
                }
            }).Run();
        }
    }
}
