/*
 * Asset holding the options a PathSelectorBase reads through its settings field: whether agents
 * idle while selected, whether path previews show, whether a found path starts by itself, what
 * completion does, whether routes are dropped on unselect, and how close to a click an agent must
 * be to get picked.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    [CreateAssetMenu(menuName = "Rentanix/RuntimeDemo/Selector Settings")]
    public class SelectorSettings : ScriptableObject
    {
        [SerializeField] private bool idleOnSelect = true;
        [SerializeField] private bool showPathPreview = true;

        [Tooltip("Continue random paths on agent entity if path is missing or complete after unselecting agent entity if user doesn't assign new path")]
        [SerializeField] private bool continueRandomOnUnselect = true;

        [SerializeField] private bool autoStartOnFound = true;

        /// <summary>
        /// Defaults to WaitForNew, the first enum value.
        /// </summary>
        [SerializeField] private PathSelectorBase.PathCompleteActionType pathCompleteAction;

        /// <summary>
        /// Radius around the clicked point that is passed to EntitySelectionService when picking
        /// agents.
        /// </summary>
        [SerializeField] private float entitySelectionRadius = 2f;


        public bool IdleOnSelect { get => idleOnSelect; set => idleOnSelect = value; }

        public bool ShowPathPreview { get => showPathPreview; set => showPathPreview = value; }

        public bool ContinueRandomOnUnselect { get => continueRandomOnUnselect; set => continueRandomOnUnselect = value; }

        public bool AutoStartOnFound { get => autoStartOnFound; set => autoStartOnFound = value; }

        public float EntitySelectionRadius { get => entitySelectionRadius; set => entitySelectionRadius = value; }

        public PathSelectorBase.PathCompleteActionType PathCompleteAction { get => pathCompleteAction; set => pathCompleteAction = value; }
    }
}
