// Stand-in for Unity.Entities (Unity engine): component references, lookups, type handles and chunks.
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Collections;

namespace Unity.Entities
{
    /// <summary>
    /// References, lookups and chunk views index straight into managed arrays held by the store's
    /// columns and chunks; none carries Unity's job-safety checks, so nothing rejects a write made
    /// through a read-only view.
    /// </summary>
    public readonly struct RefRW<T> : IQueryTypeParameter where T : struct
    {
        private readonly T[] data;
        private readonly int index;

        internal RefRW(T[] data, int index)
        {
            this.data = data;
            this.index = index;
        }

        public bool IsValid => data != null;
        public ref T ValueRW => ref data[index];
        public ref readonly T ValueRO => ref data[index];
    }

    public readonly struct RefRO<T> : IQueryTypeParameter where T : struct
    {
        private readonly T[] data;
        private readonly int index;

        internal RefRO(T[] data, int index)
        {
            this.data = data;
            this.index = index;
        }

        public bool IsValid => data != null;
        public ref readonly T ValueRO => ref data[index];
    }

    public readonly struct EnabledRefRW<T> : IQueryTypeParameter where T : IEnableableComponent
    {
        private readonly bool[] enabled;
        private readonly int index;

        internal EnabledRefRW(bool[] enabled, int index)
        {
            this.enabled = enabled;
            this.index = index;
        }

        public ref bool ValueRW => ref enabled[index];
        public bool ValueRO => enabled[index];
        public bool IsValid => enabled != null;
    }

    public readonly struct EnabledRefRO<T> : IQueryTypeParameter where T : IEnableableComponent
    {
        private readonly bool[] enabled;
        private readonly int index;

        internal EnabledRefRO(bool[] enabled, int index)
        {
            this.enabled = enabled;
            this.index = index;
        }

        public bool ValueRO => enabled[index];
    }

    public struct DynamicBuffer<T> : IQueryTypeParameter, IEnumerable<T> where T : struct
    {
        internal readonly BufferData<T> Data;

        internal DynamicBuffer(BufferData<T> data)
        {
            Data = data;
        }

        public bool IsCreated => Data != null;
        public int Length => Data.Length;
        public bool IsEmpty => Data.Length == 0;

        public int Capacity
        {
            get => Data.Items.Length;
            set => Data.EnsureCapacity(value);
        }

        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)Data.Length)
                {
                    throw new IndexOutOfRangeException($"Index {index} is out of range of '{Data.Length}' Length.");
                }

                return ref Data.Items[index];
            }
        }

        public ref T ElementAt(int index) => ref this[index];

        public int Add(T item)
        {
            Data.EnsureCapacity(Data.Length + 1);
            Data.Items[Data.Length] = item;
            return Data.Length++;
        }

        public void AddRange(NativeArray<T> items)
        {
            foreach (var item in items) Add(item);
        }

        public void Insert(int index, T item)
        {
            Data.EnsureCapacity(Data.Length + 1);
            Array.Copy(Data.Items, index, Data.Items, index + 1, Data.Length - index);
            Data.Items[index] = item;
            Data.Length++;
        }

        public void RemoveAt(int index) => RemoveRange(index, 1);

        public void RemoveRange(int index, int count)
        {
            Array.Copy(Data.Items, index + count, Data.Items, index, Data.Length - index - count);
            Data.Length -= count;
            Array.Clear(Data.Items, Data.Length, count);
        }

        public void Clear()
        {
            Array.Clear(Data.Items, 0, Data.Length);
            Data.Length = 0;
        }

        public void EnsureCapacity(int capacity) => Data.EnsureCapacity(capacity);

        /// <summary>
        /// The options argument is ignored.
        /// </summary>
        public void Resize(int length, NativeArrayOptions options)
        {
            Data.EnsureCapacity(length);
            if (length < Data.Length) Array.Clear(Data.Items, length, Data.Length - length);
            Data.Length = length;
        }

        public NativeArray<T> AsNativeArray() => new NativeArray<T>(Data.Items, 0, Data.Length, Allocator.None);

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < Data.Length; i++) yield return Data.Items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public struct ComponentLookup<T> where T : struct
    {
        internal EntityStore Store;
        private readonly int type;

        internal ComponentLookup(EntityStore store)
        {
            Store = store;
            type = TypeManager.Index<T>();
        }

        public bool HasComponent(Entity entity) => Store.Has(entity, type);

        private ComponentColumn<T> Column(Entity entity, out int slot) => (ComponentColumn<T>)Store.GetColumnSlot(entity, type, out slot);

        public T this[Entity entity]
        {
            get => Column(entity, out var slot).Data[slot];
            readonly set
            {
                var column = Column(entity, out var slot);
                column.Data[slot] = value;
                Store.Changed(column);
            }
        }

        public bool TryGetComponent(Entity entity, out T component)
        {
            component = HasComponent(entity) ? this[entity] : default;
            return HasComponent(entity);
        }


        public bool IsComponentEnabled(Entity entity)
        {
            var column = Store.GetColumnSlot(entity, type, out var slot);
            return column.Enabled == null || column.Enabled[slot];
        }

        public void SetComponentEnabled(Entity entity, bool value)
        {
            var column = Store.GetColumnSlot(entity, type, out var slot);
            if (column.Enabled == null) throw new ArgumentException($"{typeof(T).Name} is not an enableable component.");
            column.Enabled[slot] = value;
            Store.Changed(column);
        }


        /// <summary>
        /// Does nothing, unlike Unity, where Update refreshes the lookup before each use; here the
        /// lookup keeps its store reference, so skipping Update changes nothing.
        /// </summary>
        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public struct BufferLookup<T> where T : struct, IBufferElementData
    {
        internal EntityStore Store;
        private readonly int type;

        internal BufferLookup(EntityStore store)
        {
            Store = store;
            type = TypeManager.Index<T>();
        }

        public bool HasBuffer(Entity entity) => Store.Has(entity, type);
        public bool HasComponent(Entity entity) => Store.Has(entity, type);

        public DynamicBuffer<T> this[Entity entity] => new DynamicBuffer<T>(((BufferColumn<T>)Store.GetColumnSlot(entity, type, out var slot)).Data[slot]);

        public bool TryGetBuffer(Entity entity, out DynamicBuffer<T> buffer)
        {
            buffer = HasBuffer(entity) ? this[entity] : default;
            return HasBuffer(entity);
        }

        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public struct ComponentTypeHandle<T>
    {
        internal readonly int Type;
        internal readonly bool IsReadOnly;

        internal ComponentTypeHandle(bool isReadOnly)
        {
            Type = TypeManager.Index<T>();
            IsReadOnly = isReadOnly;
        }

        /// <summary>
        /// A no-op, as with the lookups; the handle holds only the type index and read-only flag,
        /// which never change.
        /// </summary>
        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public struct BufferTypeHandle<T> where T : struct, IBufferElementData
    {
        internal readonly int Type;

        /// <summary>
        /// isReadOnly is dropped, so buffer access through this handle is never checked for writes.
        /// </summary>
        internal BufferTypeHandle(bool isReadOnly)
        {
            Type = TypeManager.Index<T>();
        }

        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public struct EntityTypeHandle
    {
        public void Update(ref SystemState state) { }
        public void Update(SystemBase system) { }
    }

    public struct BufferAccessor<T> where T : struct, IBufferElementData
    {
        private readonly BufferData<T>[] data;

        internal BufferAccessor(BufferData<T>[] data, int length)
        {
            this.data = data;
            Length = length;
        }

        public int Length { get; }
        public DynamicBuffer<T> this[int index] => new DynamicBuffer<T>(data[index]);
    }

    public struct ArchetypeChunk
    {
        internal readonly Chunk Chunk;

        internal ArchetypeChunk(Chunk chunk)
        {
            Chunk = chunk;
        }

        public int Count => Chunk.Count;

        public NativeArray<Entity> GetNativeArray(EntityTypeHandle handle) => new NativeArray<Entity>(Chunk.Entities, 0, Chunk.Count, Allocator.None);

        /// <summary>
        /// The handle's IsReadOnly is not consulted, so the array writes straight into the column
        /// even for a read-only handle, where Unity's safety checks would reject the write.
        /// </summary>
        public NativeArray<T> GetNativeArray<T>(ref ComponentTypeHandle<T> handle) where T : struct, IComponentData =>
            Chunk.Column(handle.Type) is ComponentColumn<T> column ? new NativeArray<T>(column.Data, 0, Chunk.Count, Allocator.None) : default;

        public BufferAccessor<T> GetBufferAccessor<T>(ref BufferTypeHandle<T> handle) where T : struct, IBufferElementData =>
            Chunk.Column(handle.Type) is BufferColumn<T> column ? new BufferAccessor<T>(column.Data, Chunk.Count) : default;

        public bool IsComponentEnabled<T>(ref ComponentTypeHandle<T> handle, int index)
        {
            var column = Chunk.Column(handle.Type);
            return column != null && (column.Enabled == null || column.Enabled[index]);
        }

        public void SetComponentEnabled<T>(ref ComponentTypeHandle<T> handle, int index, bool value) => Chunk.Column(handle.Type).Enabled[index] = value;
    }
}
