/*
 * Per-entity driver profile: four independent boolean traits, so one driver may carry several at
 * once, plus two float speed preferences.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    public struct DriverBehaviourComponent : IComponentData
    {
        public bool IsSpeeder;
        public bool IsTailgater;
        public bool IsPhoneUser;
        public bool IsDrunk;

        public float PreferredSpeedMultiplier;
        public float PreferredMinSpeeding;
    }
}
