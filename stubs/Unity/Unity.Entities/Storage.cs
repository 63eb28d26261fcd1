// Stand-in for Unity.Entities (Unity engine): the chunk storage behind the entity manager.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Entities
{
    internal abstract class Column
    {
        public bool[] Enabled;

        /// <summary>The global system version of the last write access to this component in its chunk.</summary>
        public uint ChangeVersion;

        public abstract void CopyFrom(Column source, int sourceIndex, int index);
        public abstract void CloneFrom(Column source, int sourceIndex, int index);
        public abstract void Clear(int index);
        public abstract object Get(int index);
        public abstract void Set(int index, object value);

        public void MoveWithin(int from, int to)
        {
            CopyFrom(this, from, to);
            Clear(from);
        }
    }

    internal sealed class ComponentColumn<T> : Column
    {
        public readonly T[] Data = new T[Chunk.Capacity];

        public static Column Create() => new ComponentColumn<T>();
        public override void CopyFrom(Column source, int sourceIndex, int index)
        {
            Data[index] = ((ComponentColumn<T>)source).Data[sourceIndex];
            if (Enabled != null) Enabled[index] = source.Enabled[sourceIndex];
        }
        public override void CloneFrom(Column source, int sourceIndex, int index) => CopyFrom(source, sourceIndex, index);
        public override void Clear(int index) => Data[index] = default;
        public override object Get(int index) => Data[index];
        public override void Set(int index, object value) => Data[index] = value == null ? default : (T)value;
    }

    internal sealed class ObjectColumn : Column
    {
        public readonly object[] Data = new object[Chunk.Capacity];

        public override void CopyFrom(Column source, int sourceIndex, int index)
        {
            Data[index] = ((ObjectColumn)source).Data[sourceIndex];
            if (Enabled != null) Enabled[index] = source.Enabled[sourceIndex];
        }

        public override void CloneFrom(Column source, int sourceIndex, int index)
        {
            var value = ((ObjectColumn)source).Data[sourceIndex];
            // Managed components are copied for each instance; engine objects are shared, as a
            // companion object is.
            Data[index] = value is UnityEngine.Object || value == null ? value : MemberwiseCloneMethod.Invoke(value, null);
            if (Enabled != null) Enabled[index] = source.Enabled[sourceIndex];
        }

        private static readonly System.Reflection.MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        public override void Clear(int index) => Data[index] = null;
        public override object Get(int index) => Data[index];
        public override void Set(int index, object value) => Data[index] = value;
    }

    internal sealed class BufferColumn<T> : Column where T : struct
    {
        public readonly BufferData<T>[] Data = new BufferData<T>[Chunk.Capacity];

        public static Column Create() => new BufferColumn<T>();
        public override void CopyFrom(Column source, int sourceIndex, int index)
        {
            Data[index] = ((BufferColumn<T>)source).Data[sourceIndex];
            if (Enabled != null) Enabled[index] = source.Enabled[sourceIndex];
        }
        public override void CloneFrom(Column source, int sourceIndex, int index)
        {
            Data[index] = ((BufferColumn<T>)source).Data[sourceIndex].Clone();
            if (Enabled != null) Enabled[index] = source.Enabled[sourceIndex];
        }
        public override void Clear(int index) => Data[index] = new BufferData<T>();
        public override object Get(int index) => Data[index];
        public override void Set(int index, object value) => Data[index] = (BufferData<T>)value;
    }

    /// <summary>The elements of one entity's dynamic buffer.</summary>
    internal sealed class BufferData<T> where T : struct
    {
        /// <summary>
        /// Every buffer starts with room for 8 elements in a managed array, while Unity sizes a
        /// buffer's in-chunk capacity from InternalBufferCapacity, 128 bytes by default, and moves
        /// it out of the chunk when it grows past that.
        /// </summary>
        public T[] Items = new T[8];
        public int Length;

        public BufferData<T> Clone() => new BufferData<T> { Items = (T[])Items.Clone(), Length = Length };

        public void EnsureCapacity(int capacity)
        {
            if (Items.Length < capacity)
            {
                Array.Resize(ref Items, Math.Max(capacity, Items.Length * 2));
            }
        }
    }

    internal sealed class Chunk
    {
        /// <summary>
        /// Every chunk holds 128 entities whatever its components, while Unity sizes a chunk by
        /// bytes and fits fewer entities when the components are larger, with 128 only as the upper
        /// limit.
        /// </summary>
        public const int Capacity = 128;

        public readonly Archetype Archetype;
        public readonly object[] SharedValues;
        public readonly Entity[] Entities = new Entity[Capacity];
        public readonly Column[] Columns;
        public int Count;

        public Chunk(Archetype archetype, object[] sharedValues)
        {
            Archetype = archetype;
            SharedValues = sharedValues;
            Columns = new Column[archetype.Types.Length];

            for (int i = 0; i < Columns.Length; i++)
            {
                var info = archetype.Infos[i];
                if (info.Kind == TypeManager.Kind.Shared) continue;

                Columns[i] = info.NewColumn();
                if (info.Enableable) Columns[i].Enabled = new bool[Capacity];
            }
        }

        public Column Column(int typeIndex) => Archetype.Positions.TryGetValue(typeIndex, out var p) ? Columns[p] : null;
    }

    internal sealed class Archetype
    {
        public readonly int[] Types;
        public readonly TypeManager.TypeInfo[] Infos;
        public readonly Dictionary<int, int> Positions = new Dictionary<int, int>();
        public readonly int[] SharedPositions;
        public readonly List<Chunk> Chunks = new List<Chunk>();
        public readonly bool IsPrefab;
        public readonly bool IsDisabled;
        public readonly bool IsSystem;
        public readonly bool IsCleanupOnly;

        public Archetype(int[] types)
        {
            Types = types;
            Infos = types.Select(TypeManager.GetInfo).ToArray();
            for (int i = 0; i < types.Length; i++) Positions[types[i]] = i;
            SharedPositions = Enumerable.Range(0, types.Length).Where(i => Infos[i].Kind == TypeManager.Kind.Shared).ToArray();
            IsPrefab = Positions.ContainsKey(TypeManager.Index<Prefab>());
            IsDisabled = Positions.ContainsKey(TypeManager.Index<Disabled>());
            IsSystem = Positions.ContainsKey(TypeManager.Index<SystemInstance>());
            IsCleanupOnly = Positions.ContainsKey(TypeManager.Index<CleanupEntity>());
        }

        public bool Has(int typeIndex) => Positions.ContainsKey(typeIndex);
    }

    /// <summary>What stays of a destroyed entity that still holds cleanup components.</summary>
    internal struct CleanupEntity : IComponentData { }
}
