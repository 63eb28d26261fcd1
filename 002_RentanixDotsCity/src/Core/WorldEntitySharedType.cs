/*
 * Shared component that tags entities with an EntityWorldType, so entities with the same world
 * type share chunks.
 */
using System;
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public struct WorldEntitySharedType : ISharedComponentData, IQueryTypeParameter, IEquatable<WorldEntitySharedType>
    {
        public EntityWorldType EntityWorldType;

        public WorldEntitySharedType(EntityWorldType entityWorldType)
        {
            EntityWorldType = entityWorldType;
        }

        public bool Equals(WorldEntitySharedType other)
        {
            return EntityWorldType == other.EntityWorldType;
        }

        /// <summary>
        /// The hash is the enum's integer value, so equal values hash alike, matching Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)EntityWorldType;
        }
    }
}
