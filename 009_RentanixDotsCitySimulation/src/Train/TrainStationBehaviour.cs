namespace Rentanix.DotsCity.Simulation.Train
{
    using UnityEngine;

    /// <summary>
    /// A train that stands at each station for standTime seconds, then for TrainBehaviour's delay.
    /// </summary>
    public class TrainStationBehaviour : TrainBehaviour
    {
        [SerializeField] private float standTime = 5f;

        private float enteredTime;

        protected override void ProcessEnteredStation()
        {
            enteredTime = Time.time;
            base.ProcessEnteredStation();
        }

        protected override bool ShouldWait()
        {
            return Time.time < enteredTime + standTime;
        }
    }
}
