using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Car.Sound
{
    /// <summary>
    /// The car's sound entity; while WaitForInit is set the car's sound state is left as it is.
    /// </summary>
    public struct CarSoundData : IComponentData
    {
        public bool WaitForInit;
        public Entity SoundEntity;
    }
}
