/*
 * Turns the inspector list of linked node types into a TrafficRoadConfig blob that holds them as
 * one bit mask, and puts its reference on an extra entity of the baked object.
 */
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    /// <summary>
    /// The node types a car links to and aligns with when it stops there (TrafficRoadConfig.LinkedNodeFlags).
    /// </summary>
    public class TrafficRoadConfigAuthoring : MonoBehaviour
    {
        [SerializeField] private TrafficNodeType[] linkedNodeTypes = { TrafficNodeType.ParkingPoint, TrafficNodeType.RoundPlatform };

        private class TrafficRoadConfigAuthoringBaker : Baker<TrafficRoadConfigAuthoring>
        {
            public override void Bake(TrafficRoadConfigAuthoring authoring)
            {
                using var builder = new BlobBuilder(Allocator.Temp);
                ref var config = ref builder.ConstructRoot<TrafficRoadConfig>();

                // Each type adds its flag by OR, so a repeated type changes nothing and an empty
                // list adds no flags.
                foreach (var type in authoring.linkedNodeTypes)
                {
                    config.LinkedNodeFlags |= new TrafficNodeSettingsComponent { TrafficNodeType = type }.TrafficNodeTypeFlag;
                }

                // The additional entity takes no transform usage, as it only carries the config
                // reference.
                AddComponent(CreateAdditionalEntity(TransformUsageFlags.None), new TrafficRoadConfigReference { Config = builder.CreateBlobAssetReference<TrafficRoadConfig>(Allocator.Persistent) });
            }
        }
    }
}
