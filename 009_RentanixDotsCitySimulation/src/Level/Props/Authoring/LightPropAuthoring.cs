using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Level.Props.Authoring
{
    /// <summary>
    /// Marks a prop that holds light frames (a traffic light object): its lamps go dark when it is damaged.
    /// </summary>
    public class LightPropAuthoring : MonoBehaviour
    {
        private class LightPropAuthoringBaker : Baker<LightPropAuthoring>
        {
            public override void Bake(LightPropAuthoring authoring)
            {
                AddComponent<LightPropTag>(GetEntity(TransformUsageFlags.Dynamic));
            }
        }
    }
}
