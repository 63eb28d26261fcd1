/*
 * Lets a hybrid pedestrian be removed from and restored to the simulation, tracking the state in
 * activated so each transition happens only once.
 */
namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    using Rentanix.DotsCity.Hybrid.Core;
    using UnityEngine;

    public class PedestrianInteractable : MonoBehaviour
    {
        public bool Activated => activated;

        private IHybridEntityRef hybridEntityRef;
        private bool activated;

        private void Awake()
        {
            hybridEntityRef = GetComponent<IHybridEntityRef>();
        }

        public bool Activate()
        {
            if (activated)
            {
                return false;
            }

            // activated changes only when removal succeeds, so a failed call returns false and can
            // be retried.
            if (PedestrianInteractUtils.RemoveFromSimulation(hybridEntityRef.RelatedEntity))
            {
                activated = true;
            }

            return activated;
        }

        public bool Deactivate()
        {
            if (!activated)
            {
                return false;
            }

            // Deactivate returns true only when the restore succeeded and cleared the flag.
            if (PedestrianInteractUtils.RestoreToSimulation(hybridEntityRef.RelatedEntity))
            {
                activated = false;
            }

            return !activated;
        }
    }
}
