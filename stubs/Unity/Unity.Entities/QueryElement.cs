// Stand-in for Unity.Entities (Unity engine): how a query or job parameter type reads one entity's data.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Entities
{
    internal static class QueryElement
    {
        /// <summary>The component type behind a parameter type, and how the query asks for it.</summary>
        internal static (Type component, bool present) Component(Type type)
        {
            if (type.IsGenericType)
            {
                var definition = type.GetGenericTypeDefinition();
                var argument = type.GetGenericArguments()[0];
                if (definition == typeof(EnabledRefRW<>) || definition == typeof(EnabledRefRO<>)) return (argument, true);
                if (definition == typeof(RefRW<>) || definition == typeof(RefRO<>) || definition == typeof(DynamicBuffer<>) || definition == typeof(SystemAPI.ManagedAPI.UnityEngineComponent<>)) return (argument, false);
            }

            return type == typeof(Entity) ? (null, false) : (type, false);
        }

        internal static void AddTo(QueryDesc desc, Type type)
        {
            var (component, present) = Component(type);
            if (component == null) return;
            desc.Add(present ? desc.EnabledRefs : desc.All, component);
        }

        /// <summary>Reads the value a parameter of this type gets for the entity in a chunk slot.</summary>
        internal static Func<Chunk, int, object> Reader(Type type)
        {
            if (type == typeof(Entity)) return (c, s) => c.Entities[s];

            var (component, _) = Component(type);
            int index = TypeManager.GetTypeIndex(component);
            var info = TypeManager.GetInfo(index);
            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : null;

            // Read-write access counts as a write for change filters, as in Unity.
            bool write = definition == typeof(RefRW<>) || definition == typeof(EnabledRefRW<>);

            if (definition == typeof(RefRW<>) || definition == typeof(RefRO<>))
            {
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { component.MakeArrayType(), typeof(int) }, null);
                var data = typeof(ComponentColumn<>).MakeGenericType(component).GetField("Data");
                return (c, s) => ctor.Invoke(new[] { data.GetValue(Access(c, index, write)), s });
            }

            if (definition == typeof(EnabledRefRW<>) || definition == typeof(EnabledRefRO<>))
            {
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(bool[]), typeof(int) }, null);
                return (c, s) => ctor.Invoke(new object[] { Access(c, index, write).Enabled, s });
            }

            if (definition == typeof(DynamicBuffer<>))
            {
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(BufferData<>).MakeGenericType(component) }, null);
                return (c, s) => ctor.Invoke(new[] { c.Column(index).Get(s) });
            }

            if (definition == typeof(SystemAPI.ManagedAPI.UnityEngineComponent<>))
            {
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { component }, null);
                return (c, s) => ctor.Invoke(new[] { c.Column(index).Get(s) });
            }

            if (info.Kind == TypeManager.Kind.Shared) return (c, s) => GetShared(c, index);

            return (c, s) => c.Column(index).Get(s);
        }

        internal static Column Access(Chunk chunk, int type, bool write)
        {
            var column = chunk.Column(type);
            if (write) SystemData.Current?.World.EntityManager.Store.Changed(column);
            return column;
        }

        private static object GetShared(Chunk chunk, int type) =>
            chunk.SharedValues[Array.IndexOf(chunk.Archetype.SharedPositions, chunk.Archetype.Positions[type])];

        /// <summary>The chunk slots of the entities a query matches now, found again at each step so that changes made while iterating are seen.</summary>
        internal static IEnumerable<(Chunk, int)> Slots(SystemData system, QueryDesc desc)
        {
            var store = system.World.EntityManager.Store;
            var query = system.GetQuery(desc);

            // Each entity is looked up again in the store, so one destroyed earlier in the same
            // loop is skipped and one that moved is read at its new chunk slot. Unity, with safety
            // checks on, reports a structural change made inside such a foreach as an error.
            foreach (var entity in query.Data.Entities())
            {
                if (!store.Exists(entity)) continue;

                var info = store.GetInfo(entity);
                if (query.Data.Matches(info.Chunk.Archetype)) yield return (info.Chunk, info.Index);
            }
        }
    }

    internal static class QueryElement<T>
    {
        private static readonly Func<Chunk, int, object> reader = QueryElement.Reader(typeof(T));

        public static T Get(Chunk chunk, int slot) => (T)reader(chunk, slot);

        public static void AddTo(QueryDesc desc) => QueryElement.AddTo(desc, typeof(T));
    }
}
