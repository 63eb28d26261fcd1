using Unity.Entities;

namespace Rentanix.DotsCity.Events.Authoring
{
    /// <summary>
    /// On a baked node of trigger type, to be checked against the trigger node config.
    /// </summary>
    [TemporaryBakingType]
    public struct TriggerNodeValidationTag : IComponentData
    {
    }
}
