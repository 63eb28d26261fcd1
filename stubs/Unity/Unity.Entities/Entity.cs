// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;

namespace Unity.Entities
{
    public struct Entity : IEquatable<Entity>, IComparable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public static bool operator ==(Entity a, Entity b) => a.Index == b.Index && a.Version == b.Version;
        public static bool operator !=(Entity a, Entity b) => !(a == b);
        public bool Equals(Entity other) => this == other;
        public override bool Equals(object obj) => obj is Entity e && this == e;
        public override int GetHashCode() => Index * 397 ^ Version;
        public int CompareTo(Entity other) => Index != other.Index ? Index.CompareTo(other.Index) : Version.CompareTo(other.Version);
        public override string ToString() => this == Null ? "Entity.Null" : $"Entity({Index}:{Version})";
    }

    public interface IQueryTypeParameter { }
    public interface IComponentData : IQueryTypeParameter { }
    public interface IBufferElementData { }
    public interface ISharedComponentData : IQueryTypeParameter { }
    public interface IEnableableComponent { }
    public interface ICleanupComponentData { }

    /// <summary>Excludes an entity from queries unless they include prefabs.</summary>
    public struct Prefab : IComponentData { }

    /// <summary>Excludes an entity from queries unless they include disabled entities.</summary>
    public struct Disabled : IComponentData { }

    public struct SceneSection : ISharedComponentData, IEquatable<SceneSection>
    {
        public Hash128 SceneGUID;
        public int Section;
        public bool Equals(SceneSection other) => SceneGUID.Equals(other.SceneGUID) && Section == other.Section;
        public override int GetHashCode() => SceneGUID.GetHashCode() * 31 + Section;
    }

    /// <summary>The entities instantiated and destroyed together with the first one.</summary>
    [InternalBufferCapacity(1)]
    public struct LinkedEntityGroup : IBufferElementData
    {
        public Entity Value;
        public static implicit operator LinkedEntityGroup(Entity e) => new LinkedEntityGroup { Value = e };
    }

    /// <summary>Marks the entity that stands for a system.</summary>
    public struct SystemInstance : IComponentData
    {
        internal SystemHandle Handle;
    }
}
