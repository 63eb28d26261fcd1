using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Car.Custom
{
    /// <summary>
    /// The engine of a custom-physics vehicle: MaxTorque at standstill, falling linearly to none at
    /// MaxRpm, passed to the wheels through one gear of GearRatio engine turns per wheel turn.
    /// </summary>
    public struct VehicleEngine : IComponentData
    {
        public float MaxTorque;
        public float MaxRpm;
        public float GearRatio;

        public float EvaluateTorque(float rpm) => MaxTorque * math.saturate(1f - rpm / MaxRpm);

        /// <summary>The engine's rpm for a wheel turning this many radians a second.</summary>
        public float TransmitWheelRotationSpeedToEngineRpm(float wheelRotationSpeed) => math.abs(wheelRotationSpeed) * GearRatio * 60f / (2f * math.PI);

        public float TransmitEngineTorqueToWheelTorque(float engineTorque) => engineTorque * GearRatio;
    }
}
