// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;

namespace Unity.Entities
{
    public struct Hash128 : IEquatable<Hash128>
    {
        public uint x, y, z, w;

        public bool IsValid => x != 0 || y != 0 || z != 0 || w != 0;

        public bool Equals(Hash128 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is Hash128 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public static bool operator ==(Hash128 a, Hash128 b) => a.Equals(b);
        public static bool operator !=(Hash128 a, Hash128 b) => !a.Equals(b);
        public override string ToString() => $"{x:x8}{y:x8}{z:x8}{w:x8}";
    }
}
