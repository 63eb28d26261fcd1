/*
 * Temporary baking component that ties a pedestrian node to its traffic light, traffic node scope
 * and crossroad entities, and records its instance id and world position. It is removed from the
 * world once baking ends.
 */
using Rentanix.DotsCity.Simulation.Road.Authoring;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Pedestrian.Authoring
{
    [TemporaryBakingType]
    public struct PedestrianNodeBakingData : IComponentData, IQueryTypeParameter
    {
        public Entity LightEntity;
        public Entity TrafficNodeScopeEntity;
        public Entity CrossroadEntity;

        public int PedestrianNodeInstanceId;
        public float3 Position;
    }
}
