/*
 * Receives a callback when an entity sets off a node of a given TriggerNodeType.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Events
{
    public interface ITriggerNodeListener
    {
        void RaiseEvent(Entity entity, Entity nodeEntity, TriggerNodeType type);
    }
}
