/*
 * Baking-time light data for a crossroad: a unique id with native arrays of light handlers and
 * their light states. A plain struct groups a light frame entity with its index position and its
 * red, yellow and green lamp entities.
 */
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [TemporaryBakingType]
    public struct LightCrossroadBakingData : IComponentData, IQueryTypeParameter
    {
        public int UniqueID;
        public NativeArray<TrafficLightHandlerTempData> LightHandlerEntities;
        public NativeArray<LightStateInfo> LightStates;
    }

    public struct LightEntityElementTemp
    {
        public Entity FrameEntity;
        public float3 IndexPosition;
        public Entity RedEntity;
        public Entity YellowEntity;
        public Entity GreenEntity;
    }
}
