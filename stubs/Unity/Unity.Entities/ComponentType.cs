// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Entities
{
    public struct ComponentType : IEquatable<ComponentType>
    {
        public enum AccessMode
        {
            ReadWrite,
            ReadOnly,
            Exclude,
        }

        internal int TypeIndex;
        public AccessMode AccessModeType;

        internal ComponentType(Type type, AccessMode mode = AccessMode.ReadWrite)
        {
            TypeIndex = TypeManager.GetTypeIndex(type);
            AccessModeType = mode;
        }

        internal Type Type => TypeManager.GetInfo(TypeIndex).Type;
        internal TypeManager.TypeInfo Info => TypeManager.GetInfo(TypeIndex);

        public static ComponentType ReadWrite<T>() => new ComponentType(typeof(T));
        public static ComponentType ReadOnly<T>() => new ComponentType(typeof(T), AccessMode.ReadOnly);
        public static ComponentType ReadOnly(Type type) => new ComponentType(type, AccessMode.ReadOnly);
        public static ComponentType ReadWrite(Type type) => new ComponentType(type);
        public static ComponentType Exclude<T>() => new ComponentType(typeof(T), AccessMode.Exclude);

        public static implicit operator ComponentType(Type type) => new ComponentType(type);

        public bool Equals(ComponentType other) => TypeIndex == other.TypeIndex && AccessModeType == other.AccessModeType;
        public override bool Equals(object obj) => obj is ComponentType c && Equals(c);
        public override int GetHashCode() => TypeIndex * 3 + (int)AccessModeType;
        public static bool operator ==(ComponentType a, ComponentType b) => a.Equals(b);
        public static bool operator !=(ComponentType a, ComponentType b) => !a.Equals(b);
        public override string ToString() => Type.Name;
    }

    public readonly struct ComponentTypeSet
    {
        internal readonly ComponentType[] Types;

        public ComponentTypeSet(params ComponentType[] types) { Types = types.Distinct().ToArray(); }
        public ComponentTypeSet(ComponentType a) : this(new[] { a }) { }
        public ComponentTypeSet(ComponentType a, ComponentType b) : this(new[] { a, b }) { }
        public ComponentTypeSet(ComponentType a, ComponentType b, ComponentType c) : this(new[] { a, b, c }) { }

        public int Length => Types?.Length ?? 0;
        public ComponentType GetComponentType(int index) => Types[index];
    }

    /// <summary>Numbers the component types and knows what kind each one is.</summary>
    internal static class TypeManager
    {
        internal enum Kind
        {
            Component,
            Managed,
            Buffer,
            Shared,
        }

        internal sealed class TypeInfo
        {
            public int Index;
            public Type Type;
            public Kind Kind;
            public bool Enableable;
            public bool Cleanup;
            public bool TemporaryBaking;
            public Type ElementType;
            public Func<Column> NewColumn;
        }

        private static readonly Dictionary<Type, int> indices = new Dictionary<Type, int>();
        private static readonly List<TypeInfo> infos = new List<TypeInfo>();

        /// <summary>
        /// Indices are handed out in order of first use, starting at 0, and carry no flag bits.
        /// Unity's TypeIndex values are registered at startup and encode properties of the type in
        /// their high bits.
        /// </summary>
        internal static int GetTypeIndex(Type type)
        {
            lock (indices)
            {
                if (indices.TryGetValue(type, out var index))
                {
                    return index;
                }

                var info = new TypeInfo { Index = infos.Count, Type = type };
                info.Enableable = typeof(IEnableableComponent).IsAssignableFrom(type);
                info.Cleanup = typeof(ICleanupComponentData).IsAssignableFrom(type);
                info.TemporaryBaking = type.IsDefined(typeof(TemporaryBakingTypeAttribute), true);

                if (typeof(ISharedComponentData).IsAssignableFrom(type))
                {
                    info.Kind = Kind.Shared;
                }
                else if (typeof(IBufferElementData).IsAssignableFrom(type))
                {
                    info.Kind = Kind.Buffer;
                    info.ElementType = type;
                    info.NewColumn = (Func<Column>)Delegate.CreateDelegate(typeof(Func<Column>), typeof(BufferColumn<>).MakeGenericType(type).GetMethod("Create"));
                }
                else if (!type.IsValueType)
                {
                    info.Kind = Kind.Managed;
                    info.NewColumn = () => new ObjectColumn();
                }
                else
                {
                    info.Kind = Kind.Component;
                    info.NewColumn = (Func<Column>)Delegate.CreateDelegate(typeof(Func<Column>), typeof(ComponentColumn<>).MakeGenericType(type).GetMethod("Create"));
                }

                infos.Add(info);
                indices[type] = info.Index;
                return info.Index;
            }
        }

        internal static TypeInfo GetInfo(int index)
        {
            lock (indices)
            {
                return infos[index];
            }
        }

        internal static int Index<T>() => Cache<T>.Index;

        private static class Cache<T>
        {
            public static readonly int Index = GetTypeIndex(typeof(T));
        }
    }
}
