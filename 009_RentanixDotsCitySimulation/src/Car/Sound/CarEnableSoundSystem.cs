using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Sound;
using Unity.Burst;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
#if BURST_SUPPORT
    [BurstCompile]
#endif
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    [UpdateInGroup(typeof(PreEarlyJobGroup), OrderFirst = false)]
    public partial struct CarEnableSoundSystem : ISystem
    {
        private EntityQuery enableSoundQuery;

#if BURST_SUPPORT
        [BurstCompile]
#endif
        void ISystem.OnCreate(ref SystemState state)
        {
            this.enableSoundQuery = SystemAPI.QueryBuilder()
                .WithDisabled<HasSoundTag>()
                .WithAll<InViewOfCameraTag, HasDriverTag>()
                .WithAll<CarSoundData>()
                .Build();

            state.RequireForUpdate(enableSoundQuery);
        }

#if BURST_SUPPORT
        [BurstCompile]
#endif
        void ISystem.OnUpdate(ref SystemState state)
        {
            var enableSoundJob = new EnableSoundJob()
            {
            };

            state.Dependency = enableSoundJob.Schedule(state.Dependency);
        }

#if BURST_SUPPORT
        [BurstCompile]
#endif
        [WithDisabled(typeof(HasSoundTag))]
        [WithAll(typeof(InViewOfCameraTag), typeof(HasDriverTag))]
        public partial struct EnableSoundJob : IJobEntity
        {
            private void Execute(EnabledRefRW<HasSoundTag> hasSoundTagRW)
            {
                hasSoundTagRW.ValueRW = true;
            }
        }
    }
}
