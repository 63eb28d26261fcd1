/*
 * Offers selection buttons for pedestrian nodes, meaning entities with NodeSettingsComponent and
 * LocalTransform. Each button is a WorldInteractView placed at the entity's position. Scene-entity
 * buttons get the label "Select" and the entity's OnClick action. Later updates only move the
 * button.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using System;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    public class PedestrianNodeEntitySelectorService : EntitySceneSelectorServiceBase<WorldInteractView>
    {
        protected override EntityQuery GetSceneEntityQuery()
        {
            return EntityManager.CreateEntityQuery(ComponentType.ReadOnly<NodeSettingsComponent>(), ComponentType.ReadOnly<LocalTransform>());
        }

        /// <summary>
        /// The entity argument is unused; position, action and text pass straight through.
        /// </summary>
        protected override void InitWorldButton(WorldInteractView button, Entity entity, Vector3 pos, Action action, string text)
        {
            button.SetWorldButton(pos, action, text);
        }

        protected override void InitButton(WorldInteractView button, SceneEntityData sceneEntityData)
        {
            button.SetWorldButton(sceneEntityData.Position, sceneEntityData.OnClick, "Select");
        }

        protected override void UpdateButtonPosition(WorldInteractView button, SceneEntityData sceneEntityData)
        {
            button.SetPosition(sceneEntityData.Position);
        }
    }
}
