/*
 * Integer tallies for four driver traits plus a total vehicle count, all zero by default.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component
{
    public struct DriverStatsComponent : IComponentData
    {
        public int DrunkCount;
        public int SpeederCount;
        public int TailgaterCount;
        public int PhoneUserCount;
        public int TotalVehiclesCount;
    }
}
