/*
 * When a train enters a station, a coroutine holds it until the subclass's ShouldWait returns
 * false, then waits a set delay before StartStation lets it leave.
 */
namespace Rentanix.DotsCity.Simulation.Train
{
    using System.Collections;
    using UnityEngine;

    public abstract class TrainBehaviour : TrainBehaviourBase
    {
        [SerializeField] private float delay = 1f;

        protected abstract bool ShouldWait();

        protected override void ProcessEnteredStation()
        {
            StartCoroutine(WaitForStop());
        }

        private IEnumerator WaitForStop()
        {
            // WaitWhile checks ShouldWait again on every frame.
            yield return new WaitWhile(() =>
            {
                return ShouldWait();
            });

            yield return new WaitForSeconds(this.delay);
            this.StartStation();
        }
    }
}
