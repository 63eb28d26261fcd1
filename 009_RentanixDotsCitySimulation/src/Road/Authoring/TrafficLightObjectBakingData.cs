/*
 * Baking-only traffic light object data: the related handler entity and a native array of frame
 * records, each with red, yellow and green lamp entities.
 */
using Rentanix.Extensions;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [TemporaryBakingType]
    public struct TrafficLightObjectBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity RelatedEntityHandler;
        public NativeArray<LightEntityElementTemp> FrameEntities;
    }
}
