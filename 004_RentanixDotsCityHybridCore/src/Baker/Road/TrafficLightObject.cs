/*
 * Bakes a traffic light. Every TrafficLightFrame below it, including inactive ones, gets the
 * object's LightHandlerID. Each frame also produces an entry holding the frame entity, its world
 * position at bake time, and its red, yellow and green lamp entities. The entries go into a
 * baking-data component on the light's entity.
 */
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Baker.Road
{
    /// <summary>
    /// A traffic light in the scene; its frames are child objects. It shows the light handler
    /// with the given ID.
    /// </summary>
    public class TrafficLightObject : MonoBehaviour
    {
        public int LightHandlerID;

        private class TrafficLightObjectBaker : Baker<TrafficLightObject>
        {
            public override void Bake(TrafficLightObject authoring)
            {
                var entity = GetEntity(TransformUsageFlags.Dynamic);
                // GetComponentsInChildren also searches this object, and passing true includes
                // inactive children.
                var frames = authoring.GetComponentsInChildren<TrafficLightFrame>(true);
                var frameEntities = new NativeArray<LightEntityElementTemp>(frames.Length, Allocator.Temp);

                for (int i = 0; i < frames.Length; i++)
                {
                    var frame = frames[i];
                    // Frames get dynamic transforms, while the lamps only need rendering
                    // transforms.
                    var frameEntity = GetEntity(frame, TransformUsageFlags.Dynamic);
                    // Every frame entity carries the owning light's handler ID.
                    AddComponent(frameEntity, new LightHandlerID { Value = authoring.LightHandlerID });

                    frameEntities[i] = new LightEntityElementTemp
                    {
                        FrameEntity = frameEntity,
                        IndexPosition = frame.transform.position,
                        RedEntity = GetEntity(frame.Red, TransformUsageFlags.Renderable),
                        YellowEntity = GetEntity(frame.Yellow, TransformUsageFlags.Renderable),
                        GreenEntity = GetEntity(frame.Green, TransformUsageFlags.Renderable),
                    };
                }

                AddComponent(entity, new TrafficLightObjectBakingData { FrameEntities = frameEntities });
            }
        }
    }
}
