/*
 * Baking-only crossroad record: instance id, position and position hash, scene hash, section
 * index, native arrays of traffic node scopes and sub nodes, and two sub-node flags.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Hash128 = Unity.Entities.Hash128;
using IComponentData = Unity.Entities.IComponentData;
using TemporaryBakingTypeAttribute = Unity.Entities.TemporaryBakingTypeAttribute;

namespace Rentanix.DotsCity.Simulation.Road.Authoring
{
    [TemporaryBakingType]
    public struct CrossroadBakingData : IComponentData, IQueryTypeParameter
    {
        public int InstanceId;
        public float3 Position;
        public int PositionHash;
        public Hash128 SceneHashCode;
        public int SectionIndex;

        /// <summary>
        /// A NativeArray inside a component is not freed with the component, so the code that
        /// allocates it must dispose it.
        /// </summary>
        public NativeArray<Entity> TrafficNodeScopes;
        public NativeArray<Entity> SubNodes;
        public bool HasInnerSubNodes;
        public bool HasSubNodes;
    }
}
