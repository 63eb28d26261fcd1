using Unity.Entities;

namespace DotsCity.Scripts.GameFlow.DotsCity.ThirdParty.DormeLin
{
    /// <summary>
    /// Marks a vehicle the game spawned itself rather than the ambient traffic.
    /// </summary>
    public struct UserSpawnedVehicleTag : IComponentData
    {
    }
}
