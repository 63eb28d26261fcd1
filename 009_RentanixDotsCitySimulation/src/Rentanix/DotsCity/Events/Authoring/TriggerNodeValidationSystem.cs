/*
 * Runs during baking to check nodes tagged for trigger validation. It updates only while such
 * tagged entities exist. If there is no single TriggerNodeConfigReference, or its config is not
 * activated, it logs a message and resets every tagged pedestrian and traffic node to the default
 * type.
 */
using Rentanix.DotsCity.Simulation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using UnityEngine;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Events.Authoring
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateInGroup(typeof(BakingSystemGroup))]
    public partial class TriggerNodeValidationSystem : SimpleSystemBase
    {
        private EntityQuery triggerNodeValidationTagQuery;
        private EntityQuery triggerNodeConfigReferenceQuery;

        [Preserve]
        protected override void OnCreate()
        {
            base.OnCreate();

            triggerNodeValidationTagQuery = EntityManager.CreateEntityQuery(typeof(TriggerNodeValidationTag));
            triggerNodeConfigReferenceQuery = EntityManager.CreateEntityQuery(typeof(TriggerNodeConfigReference));

            // With no tagged nodes the system never updates, so baking without trigger nodes skips
            // this check.
            RequireForUpdate(triggerNodeValidationTagQuery);
        }

        [Preserve]
        protected override void OnUpdate()
        {
            bool activated = false;
            bool validationCorrect = false;

            // HasSingleton is false when no reference exists and also when more than one exists,
            // and both cases count as not activated.
            if (triggerNodeConfigReferenceQuery.HasSingleton<TriggerNodeConfigReference>())
            {
                activated = true;
                var refComponent = triggerNodeConfigReferenceQuery.GetSingleton<TriggerNodeConfigReference>();
                validationCorrect = refComponent.Config.Value.IsActivated;
            }

            // A present, activated config leaves all node types untouched.
            if (activated && validationCorrect)
                return;

            if (!activated)
            {
                Debug.Log($"{nameof(TriggerNodeValidationSystem)}. Some of the nodes are of type <b>Trigger</b>, but <b>{nameof(TriggerNodeConfigAuthoring)}</b> doesn't exist in the subscene");
            }
            else if (!validationCorrect)
            {
                Debug.Log($"{nameof(TriggerNodeValidationSystem)}. Some of the nodes are of type <b>Trigger</b>, but <b>{nameof(TriggerNodeConfig)}</b> not activated");
            }

            // Both loops run for either failure case and rewrite only entities carrying the
            // validation tag.
            foreach (var nodeSettings in SystemAPI.Query<RefRW<NodeSettingsComponent>>().WithAll<TriggerNodeValidationTag>())
            {
                nodeSettings.ValueRW.NodeType = PedestrianNodeType.Default;
            }

            foreach (var nodeSettings in SystemAPI.Query<RefRW<TrafficNodeSettingsComponent>>().WithAll<TriggerNodeValidationTag>())
            {
                nodeSettings.ValueRW.TrafficNodeType = TrafficNodeType.Default;
            }
        }
    }
}
