using Rentanix.Gameplay.Road;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.Gameplay.Config.Road
{
    /// <summary>
    /// Light phases shared by every generated crossroad: one cycle per light index. The default
    /// pair lets one road direction go while the crossing one stops, with equal cycle lengths.
    /// </summary>
    [CreateAssetMenu(fileName = "SharedLightStateContainer", menuName = "Rentanix/Road/Shared Light State Container")]
    public class SharedLightStateContainer : ScriptableObject
    {
        [Serializable]
        public class LightStates
        {
            public List<LightStateInfo> States = new List<LightStateInfo>();
        }

        public List<LightStates> Lights = new List<LightStates>
        {
            new LightStates { States = { new LightStateInfo { LightState = LightState.Go, Duration = 10f }, new LightStateInfo { LightState = LightState.Attention, Duration = 3f }, new LightStateInfo { LightState = LightState.Stop, Duration = 13f } } },
            new LightStates { States = { new LightStateInfo { LightState = LightState.Stop, Duration = 13f }, new LightStateInfo { LightState = LightState.Go, Duration = 10f }, new LightStateInfo { LightState = LightState.Attention, Duration = 3f } } },
        };

        public int LightCount => Lights.Count;

        public List<LightStateInfo> GetLightStates(int lightIndex) => Lights[lightIndex].States;
    }
}
