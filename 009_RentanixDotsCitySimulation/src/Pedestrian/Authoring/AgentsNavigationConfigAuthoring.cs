/*
 * Unity component exposing an agents navigation settings config for authoring.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    public class AgentsNavigationConfigAuthoring : MonoBehaviour
    {
        public AgentsNavigationSettingsConfig config;
    }
}
