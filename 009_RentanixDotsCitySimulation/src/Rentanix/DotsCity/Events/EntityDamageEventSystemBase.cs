/*
 * Abstract base for damage event systems: on creation it fetches or creates the managed
 * EntityDamageEventConsumerSystem in the default world and exposes it to subclasses.
 */
using Unity.Entities;
using Unity.Scenes;
using Rentanix.DotsCity.Simulation.Damage;

namespace Rentanix.DotsCity.Events
{
    public abstract partial class EntityDamageEventSystemBase : SimpleSystemBase
    {
        protected EntityDamageEventConsumerSystem EntityDamageEventConsumerSystem { get; private set; }

        protected override void OnCreate()
        {
            base.OnCreate();

            EntityDamageEventConsumerSystem = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged<EntityDamageEventConsumerSystem>();
        }
    }
}
