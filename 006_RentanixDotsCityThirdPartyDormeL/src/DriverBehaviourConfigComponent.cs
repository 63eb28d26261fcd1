/*
 * Configuration component pairing each of four driver traits with an "Every" integer and a
 * "RandomModulo" integer; as plain struct fields, all eight start at zero until set.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    public struct DriverBehaviourConfigComponent : IComponentData
    {
        public int SpeederEvery;
        public int DrunkEvery;
        public int TailgaterEvery;
        public int PhoneUserEvery;

        public int SpeederRandomModulo;
        public int DrunkRandomModulo;
        public int TailgaterRandomModulo;
        public int PhoneUserRandomModulo;
    }
}
