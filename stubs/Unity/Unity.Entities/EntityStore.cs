// Stand-in for Unity.Entities (Unity engine): entities, archetypes and structural changes of one world.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Entities
{
    internal sealed class EntityStore
    {
        internal struct Info
        {
            public Chunk Chunk;
            public int Index;
            public int Version;
        }

        private Info[] infos = new Info[256];
        private int created;
        private readonly Stack<int> free = new Stack<int>();
        private readonly Dictionary<string, Archetype> archetypes = new Dictionary<string, Archetype>();
        internal readonly List<Archetype> Archetypes = new List<Archetype>();
        internal readonly World World;

        /// <summary>Moves on before and after each system update; writes are stamped with it.</summary>
        internal uint GlobalSystemVersion = 1;

        internal void Changed(Column column)
        {
            if (column != null) column.ChangeVersion = GlobalSystemVersion;
        }

        internal EntityStore(World world)
        {
            World = world;
        }

        internal Archetype GetArchetype(IEnumerable<int> types)
        {
            var sorted = types.Distinct().OrderBy(t => t).ToArray();
            var key = string.Join(",", sorted);

            if (!archetypes.TryGetValue(key, out var archetype))
            {
                archetype = new Archetype(sorted);
                archetypes[key] = archetype;
                Archetypes.Add(archetype);
            }

            return archetype;
        }

        private static Chunk GetChunk(Archetype archetype, object[] shared)
        {
            foreach (var chunk in archetype.Chunks)
            {
                // Every archetype here gets the same Chunk.Capacity, whatever its components are;
                // Unity works out each archetype's chunk capacity from the sizes of its
                // components.
                if (chunk.Count < Chunk.Capacity && SharedEqual(chunk.SharedValues, shared))
                {
                    return chunk;
                }
            }

            var created = new Chunk(archetype, shared);
            archetype.Chunks.Add(created);
            return created;
        }

        private static bool SharedEqual(object[] a, object[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (!Equals(a[i], b[i])) return false;
            }

            return true;
        }

        private static object[] DefaultShared(Archetype archetype) =>
            archetype.SharedPositions.Select(p => Activator.CreateInstance(archetype.Infos[p].Type)).ToArray();

        internal bool Exists(Entity entity) =>
            entity.Index >= 0 && entity.Index < created && infos[entity.Index].Version == entity.Version && infos[entity.Index].Chunk != null;

        internal ref Info GetInfo(Entity entity)
        {
            if (!Exists(entity))
            {
                throw new ArgumentException($"{entity} does not exist.");
            }

            return ref infos[entity.Index];
        }

        internal Entity Create(Archetype archetype, object[] shared = null)
        {
            int index;
            if (free.Count > 0)
            {
                index = free.Pop();
            }
            else
            {
                if (created == infos.Length) Array.Resize(ref infos, infos.Length * 2);
                index = created++;
                infos[index].Version = 1;
            }

            var entity = new Entity { Index = index, Version = infos[index].Version };
            Place(entity, GetChunk(archetype, shared ?? DefaultShared(archetype)));
            return entity;
        }

        private int Place(Entity entity, Chunk chunk)
        {
            int slot = chunk.Count++;
            chunk.Entities[slot] = entity;

            for (int i = 0; i < chunk.Columns.Length; i++)
            {
                var column = chunk.Columns[i];
                if (column == null) continue;
                column.Clear(slot);
                if (column.Enabled != null) column.Enabled[slot] = true;
                Changed(column);
            }

            infos[entity.Index].Chunk = chunk;
            infos[entity.Index].Index = slot;
            return slot;
        }

        private void RemoveFromChunk(Chunk chunk, int slot)
        {
            int last = --chunk.Count;

            if (slot != last)
            {
                var moved = chunk.Entities[last];
                chunk.Entities[slot] = moved;
                foreach (var column in chunk.Columns) column?.MoveWithin(last, slot);
                infos[moved.Index].Index = slot;
            }
            else
            {
                foreach (var column in chunk.Columns) column?.Clear(last);
            }

            chunk.Entities[last] = default;

            if (chunk.Count == 0)
            {
                chunk.Archetype.Chunks.Remove(chunk);
            }
        }

        /// <summary>Moves an entity to another archetype or shared value set, keeping the values both have.</summary>
        internal void Move(Entity entity, Archetype target, object[] shared)
        {
            ref var info = ref GetInfo(entity);
            var source = info.Chunk;
            int sourceSlot = info.Index;

            if (source.Archetype == target && SharedEqual(source.SharedValues, shared))
            {
                return;
            }

            var chunk = GetChunk(target, shared);
            int slot = Place(entity, chunk);

            for (int i = 0; i < chunk.Columns.Length; i++)
            {
                var from = source.Column(target.Types[i]);
                if (from != null && chunk.Columns[i] != null)
                {
                    chunk.Columns[i].CopyFrom(from, sourceSlot, slot);
                }
            }

            RemoveFromChunk(source, sourceSlot);
        }

        internal object[] SharedFor(Entity entity, Archetype target, int setType = -1, object setValue = null)
        {
            var chunk = GetInfo(entity).Chunk;
            var values = new object[target.SharedPositions.Length];

            for (int i = 0; i < values.Length; i++)
            {
                int type = target.Types[target.SharedPositions[i]];

                if (type == setType)
                {
                    values[i] = setValue;
                }
                else if (chunk.Archetype.Positions.TryGetValue(type, out var p))
                {
                    values[i] = chunk.SharedValues[Array.IndexOf(chunk.Archetype.SharedPositions, p)];
                }
                else
                {
                    values[i] = Activator.CreateInstance(target.Infos[target.SharedPositions[i]].Type);
                }
            }

            return values;
        }

        internal void AddTypes(Entity entity, IEnumerable<int> types)
        {
            var archetype = GetInfo(entity).Chunk.Archetype;
            var added = types.Where(t => !archetype.Has(t)).ToArray();
            if (added.Length == 0) return;

            var target = GetArchetype(archetype.Types.Concat(added));
            Move(entity, target, SharedFor(entity, target));
        }

        internal void RemoveTypes(Entity entity, IEnumerable<int> types)
        {
            var archetype = GetInfo(entity).Chunk.Archetype;
            var removed = new HashSet<int>(types);
            if (!archetype.Types.Any(removed.Contains)) return;

            var target = GetArchetype(archetype.Types.Where(t => !removed.Contains(t)));

            // An entity that kept only its cleanup components is gone once they are removed too.
            if (target.IsCleanupOnly && !target.Infos.Any(i => i.Cleanup))
            {
                Free(entity);
                return;
            }

            Move(entity, target, SharedFor(entity, target));
        }

        internal void Destroy(Entity entity)
        {
            if (!Exists(entity)) return;

            var archetype = GetInfo(entity).Chunk.Archetype;

            if (archetype.Has(TypeManager.Index<LinkedEntityGroup>()))
            {
                var group = GetColumnSlot(entity, TypeManager.Index<LinkedEntityGroup>(), out var slot) as BufferColumn<LinkedEntityGroup>;
                var linked = group.Data[slot];
                var members = linked.Items.Take(linked.Length).Select(l => l.Value).Where(e => e != entity).ToArray();
                DestroyOne(entity);
                foreach (var member in members) DestroyOne(member);
                return;
            }

            DestroyOne(entity);
        }

        private void DestroyOne(Entity entity)
        {
            if (!Exists(entity)) return;

            var archetype = GetInfo(entity).Chunk.Archetype;
            var cleanup = archetype.Types.Where((t, i) => archetype.Infos[i].Cleanup).ToArray();

            if (cleanup.Length > 0)
            {
                // Cleanup components keep the entity alive until the system that owns them removes them.
                var target = GetArchetype(cleanup.Append(TypeManager.Index<CleanupEntity>()));
                Move(entity, target, SharedFor(entity, target));
                return;
            }

            Free(entity);
        }

        private void Free(Entity entity)
        {
            ref var info = ref GetInfo(entity);
            RemoveFromChunk(info.Chunk, info.Index);
            info.Chunk = null;
            info.Version++;
            free.Push(entity.Index);
        }

        internal Column GetColumnSlot(Entity entity, int type, out int slot)
        {
            ref var info = ref GetInfo(entity);
            slot = info.Index;
            var column = info.Chunk.Column(type);

            if (column == null)
            {
                throw new ArgumentException($"{entity} has no {TypeManager.GetInfo(type).Type.Name}.");
            }

            return column;
        }

        internal bool Has(Entity entity, int type) => Exists(entity) && infos[entity.Index].Chunk.Archetype.Has(type);

        internal object GetShared(Entity entity, int type)
        {
            if (!Has(entity, type))
            {
                throw new ArgumentException($"{entity} has no {TypeManager.GetInfo(type).Type.Name}.");
            }

            return GetSharedOf(GetInfo(entity).Chunk, type);
        }

        internal object GetSharedOf(Chunk chunk, int type) =>
            chunk.Archetype.Positions.TryGetValue(type, out var p) ? chunk.SharedValues[Array.IndexOf(chunk.Archetype.SharedPositions, p)] : null;

        internal void SetShared(Entity entity, int type, object value)
        {
            var archetype = GetInfo(entity).Chunk.Archetype;
            var target = archetype.Has(type) ? archetype : GetArchetype(archetype.Types.Append(type));
            Move(entity, target, SharedFor(entity, target, type, value));
        }

        /// <summary>Copies an entity with all its components, without Prefab; a linked group is copied whole, with its references remapped.</summary>
        internal Entity Instantiate(Entity source)
        {
            var members = new List<Entity> { source };

            if (Has(source, TypeManager.Index<LinkedEntityGroup>()))
            {
                var group = ((BufferColumn<LinkedEntityGroup>)GetColumnSlot(source, TypeManager.Index<LinkedEntityGroup>(), out var slot)).Data[slot];
                members = group.Items.Take(group.Length).Select(l => l.Value).Where(Exists).ToList();
                if (!members.Contains(source)) members.Insert(0, source);
            }

            var map = new Dictionary<Entity, Entity>();
            foreach (var member in members)
            {
                map[member] = CopyEntity(member);
            }

            foreach (var copy in map.Values)
            {
                EntityRemap.RemapEntity(this, copy, e => map.TryGetValue(e, out var mapped) ? mapped : e);
            }

            return map[source];
        }

        private Entity CopyEntity(Entity source)
        {
            var sourceInfo = GetInfo(source);
            var archetype = sourceInfo.Chunk.Archetype;
            // Only Prefab is dropped from the copy's types, so cleanup components are copied along
            // with the rest; Unity leaves cleanup components off an instantiated entity.
            var target = archetype.IsPrefab ? GetArchetype(archetype.Types.Where(t => t != TypeManager.Index<Prefab>())) : archetype;
            var copy = Create(target, (object[])sourceInfo.Chunk.SharedValues.Clone());
            var copyInfo = GetInfo(copy);

            for (int i = 0; i < copyInfo.Chunk.Columns.Length; i++)
            {
                var column = copyInfo.Chunk.Columns[i];
                column?.CloneFrom(sourceInfo.Chunk.Column(target.Types[i]), sourceInfo.Index, copyInfo.Index);
            }

            return copy;
        }

        internal IEnumerable<Entity> AllEntities()
        {
            foreach (var archetype in Archetypes)
            {
                foreach (var chunk in archetype.Chunks.ToArray())
                {
                    for (int i = 0; i < chunk.Count; i++) yield return chunk.Entities[i];
                }
            }
        }
    }
}
