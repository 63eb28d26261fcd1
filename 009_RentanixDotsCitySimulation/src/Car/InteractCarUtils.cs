using Rentanix.DotsCity.Simulation.Car.Sound;
using Rentanix.DotsCity.Simulation.Sound;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// A driver starting a car (its engine runs again, with the model's Ignition sound when asked)
    /// and a car stopping its engine (CarStoppingEngineStartedTag until it is started again).
    /// </summary>
    public static class InteractCarUtils
    {
        public static void EnterCar(ref EntityCommandBuffer commandBuffer, ref BlobAssetReference<CarSharedConfig> carSharedConfig, ref SoundEventPlaybackSystem.Singleton soundEventQueue,
            Entity entity, bool inCamera, bool playIgnition, int carModel, float3 position)
        {
            commandBuffer.AddComponent<HasDriverTag>(entity);
            commandBuffer.AddComponent<CarEngineStartedTag>(entity);
            commandBuffer.RemoveComponent<CarStoppingEngineStartedTag>(entity);

            if (inCamera && playIgnition)
            {
                ref var config = ref carSharedConfig.Value;
                ref var sounds = ref config.SoundConfigs[config.CarDatas[carModel].SoundConfigIndex].Sounds;

                // A model without sounds has none of the sound slots.
                if (sounds.Length > (int)CarSoundType.Ignition && sounds[(int)CarSoundType.Ignition].SoundId >= 0)
                {
                    soundEventQueue.PlayOneShot(sounds[(int)CarSoundType.Ignition].SoundId, position);
                }
            }
        }

        /// <summary>
        /// With exitDriver the driver leaves the car too.
        /// </summary>
        public static void StopEngine(ref EntityCommandBuffer commandBuffer, Entity entity, bool exitDriver)
        {
            commandBuffer.RemoveComponent<CarEngineStartedTag>(entity);
            commandBuffer.AddComponent<CarStoppingEngineStartedTag>(entity);

            if (exitDriver)
            {
                commandBuffer.RemoveComponent<HasDriverTag>(entity);
            }
        }
    }
}
