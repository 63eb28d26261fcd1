/*
 * Runtime light frame component holding an index position and the red, yellow and green lamp
 * entities it references.
 */
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road
{
    public struct LightFrameData : IComponentData, IQueryTypeParameter
    {
        public float3 IndexPosition;
        public Entity RedEntity;
        public Entity YellowEntity;
        public Entity GreenEntity;
    }
}
