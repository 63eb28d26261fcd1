/*
 * Drives a car's blinker, brake and reverse lights, which are GameObjects switched on and off,
 * from the VehicleLightComponent state passed to UpdateState. Light changes happen only when the
 * incoming state differs from the cached flags. The blinker's on/off cycle runs in Update. The
 * component is enabled only while a blinker side is selected, so Update costs nothing otherwise.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Simulation.Traffic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Controls light state and light blinking. Useful for cars inside entity world.
    /// </summary>
    public class CarLightEntityAdapter : CarLightBase
    {
        /// <summary>
        /// Seconds between blinker toggles: at 0.4 a light turns on 0.4 s after selection and off
        /// at 0.8 s, giving a full cycle of 0.8 s.
        /// </summary>
        [Range(0.01f, 2)]
        [SerializeField] private float blinkerFrequency = 0.4f;

        [SerializeField] private List<GameObject> leftBlinkers = new List<GameObject>();
        [SerializeField] private List<GameObject> rightBlinkers = new List<GameObject>();

        [SerializeField] private List<GameObject> brakingLights = new List<GameObject>();
        [SerializeField] private List<GameObject> reverseLights = new List<GameObject>();

        private float switchBlinkerTime;
        private bool blinkerEnabled;
        private bool engine = true;
        private BlinkerState blinkerState;
        private bool braking;
        private bool reverse;

        /// <summary>
        /// Starts with every light off and the component disabled, so Update does not run until
        /// SetBlinkerState selects a side.
        /// </summary>
        private void Awake()
        {
            SwitchBraking(false);
            SwitchReverse(false);
            UpdateBlinkerState(BlinkerState.Left, false);
            UpdateBlinkerState(BlinkerState.Right, false);
            enabled = false;
        }

        private void Update()
        {
            Tick();
        }

        public override void UpdateState(in VehicleLightComponent vehicleLightComponent)
        {
            // On the change to engine-off, all lights turn off and the cached flags reset. Further
            // engine-off calls return at once, so lights are not toggled every frame.
            if (!vehicleLightComponent.EngineOn)
            {
                if (engine != vehicleLightComponent.EngineOn)
                {
                    engine = vehicleLightComponent.EngineOn;
                    SwitchBraking(false);
                    SwitchReverse(false);
                    SetBlinkerState(BlinkerState.None);                    
                    // Resetting the cached flags makes the next engine-on call re-apply reverse or
                    // braking if the incoming state has them set.
                    reverse = false;
                    braking = false;
                }

                return;
            }

            engine = true;

            SetBlinkerState(vehicleLightComponent.BlinkerState);

            if (reverse != vehicleLightComponent.Reverse)
            {
                reverse = vehicleLightComponent.Reverse;
                SwitchReverse(reverse);
            }

            if (braking != vehicleLightComponent.Braking)
            {
                braking = vehicleLightComponent.Braking;
                SwitchBraking(braking);
            }
        }

        private void Tick()
        {
            TickBlinker();
        }

        /// <summary>
        /// The blinker flips each time Time.time passes switchBlinkerTime, then schedules the next
        /// flip one interval later.
        /// </summary>
        private void TickBlinker()
        {
            if (blinkerState == BlinkerState.None)
                return;

            if (Time.time >= switchBlinkerTime)
            {
                blinkerEnabled = !blinkerEnabled;
                UpdateBlinkerState(blinkerState, blinkerEnabled);
                UpdateBlinkerTime();
            }
        }

        /// <summary>
        /// Turns off the old side's lights before the switch, so selecting Right while Left is lit
        /// leaves no left blinker on. blinkerEnabled starts false, so the first flip, one interval
        /// later, turns the new side on.
        /// </summary>
        private void SetBlinkerState(BlinkerState newBlinkerState)
        {
            if (blinkerState == newBlinkerState)
                return;

            UpdateBlinkerState(blinkerState, false);
            blinkerState = newBlinkerState;
            blinkerEnabled = false;
            enabled = blinkerState != BlinkerState.None;
            UpdateBlinkerTime();
        }

        private void UpdateBlinkerTime()
        {
            switchBlinkerTime = Time.time + blinkerFrequency;
        }

        /// <summary>
        /// The parameter shadows the field of the same name. BlinkerState.None and any other value
        /// match no case and change nothing.
        /// </summary>
        private void UpdateBlinkerState(BlinkerState blinkerState, bool isActive)
        {
            switch (blinkerState)
            {
                case BlinkerState.Left:
                    SwitchLeftBlinker(isActive);
                    break;
                case BlinkerState.Right:
                    SwitchRightBlinker(isActive);
                    break;
                default:
                    break;
            }
        }

        private void SwitchLeftBlinker(bool isActive)
        {
            for (int i = 0; i < leftBlinkers.Count; i++)
            {
                leftBlinkers[i].SetActive(isActive);
            }            
        }

        private void SwitchRightBlinker(bool isActive)
        {
            for (int i = 0; i < rightBlinkers.Count; i++)
            {
                rightBlinkers[i].SetActive(isActive);
            }
        }

        private void SwitchReverse(bool isActive)
        {
            for (int i = 0; i < reverseLights.Count; i++)
            {
                reverseLights[i].SetActive(isActive);
            }
        }

        private void SwitchBraking(bool isActive)
        {
            for (int i = 0; i < brakingLights.Count; i++)
            {
                brakingLights[i].SetActive(isActive);
            }
        }
    }
}
