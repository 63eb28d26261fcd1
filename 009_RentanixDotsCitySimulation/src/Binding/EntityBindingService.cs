using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Binding
{
    /// <summary>
    /// The scene's map from entity IDs to the entities bound under them: starts the binding
    /// systems when the bootstrap initializes the scene.
    /// </summary>
    public class EntityBindingService : InitializerBase
    {
        private readonly Dictionary<int, Entity> entities = new Dictionary<int, Entity>();

        public override void Initialize()
        {
            DefaultWorldUtils.CreateAndAddSystemManaged<EntityBindingSystem, StructuralSystemGroup>().Initialize(this);
            DefaultWorldUtils.CreateAndAddSystemManaged<EntityBindingCleanupSystem, CleanupGroup>().Initialize(this);
        }

        public bool TryGetEntity(int id, out Entity entity) => entities.TryGetValue(id, out entity);

        public void RegisterEntity(Entity entity, int id)
        {
            entities[id] = entity;
        }

        public void UnregisterEntity(int id)
        {
            entities.Remove(id);
        }
    }
}
