using System;
using Unity.Entities;

namespace Rentanix.DotsCity.Simulation.Pedestrian
{
    /// <summary>
    /// A directed link between two nodes: (a, b) differs from (b, a).
    /// </summary>
    public struct EntityPair : IEquatable<EntityPair>
    {
        public Entity Source;
        public Entity Connected;

        public EntityPair(Entity source, Entity connected)
        {
            Source = source;
            Connected = connected;
        }

        public bool Equals(EntityPair other) => Source == other.Source && Connected == other.Connected;

        public override bool Equals(object obj) => obj is EntityPair other && Equals(other);

        public override int GetHashCode() => Source.GetHashCode() * 397 ^ Connected.GetHashCode();
    }
}
