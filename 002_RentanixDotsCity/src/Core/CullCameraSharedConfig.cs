/*
 * Shared component holding one camera culling setup. Entities whose values are equal share it and
 * are grouped together in chunks, which is why Equals compares every field.
 */
using System;
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    /// <summary>Culling ranges, all squared.</summary>
    public struct CullCameraSharedConfig : ISharedComponentData, IEquatable<CullCameraSharedConfig>
    {
        /// <summary>
        /// When set, the cull distance ignores height.
        /// </summary>
        public bool IgnoreY;
        public float ViewPortOffset;
        public float VisibleDistanceSQ;
        public float PreinitDistanceSQ;
        public float MaxDistanceSQ;
        public float BehindVisibleDistanceSQ;
        public float BehindPreinitDistanceSQ;
        public float BehindMaxDistanceSQ;

        public bool Equals(CullCameraSharedConfig other)
        {
            return IgnoreY == other.IgnoreY && ViewPortOffset == other.ViewPortOffset &&
                VisibleDistanceSQ == other.VisibleDistanceSQ && PreinitDistanceSQ == other.PreinitDistanceSQ && MaxDistanceSQ == other.MaxDistanceSQ &&
                BehindVisibleDistanceSQ == other.BehindVisibleDistanceSQ && BehindPreinitDistanceSQ == other.BehindPreinitDistanceSQ && BehindMaxDistanceSQ == other.BehindMaxDistanceSQ;
        }

        /// <summary>
        /// The hash uses only some of the compared fields, which still keeps configs that compare
        /// equal hashing alike.
        /// </summary>
        public override int GetHashCode()
        {
            return HashCode.Combine(IgnoreY, ViewPortOffset, VisibleDistanceSQ, PreinitDistanceSQ, MaxDistanceSQ, BehindMaxDistanceSQ);
        }
    }
}
