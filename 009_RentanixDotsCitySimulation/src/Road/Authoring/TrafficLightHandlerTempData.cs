/*
 * Temporary handler record: the entity, its number of light states, and its handler index.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    public struct TrafficLightHandlerTempData
    {
        public Entity Entity;
        public int LightStateCount;
        public int HandlerIndex;
    }
}
