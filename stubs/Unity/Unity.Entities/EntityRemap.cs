// Stand-in for Unity.Entities (Unity engine): rewrites entity references inside component values.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Unity.Entities
{
    /// <summary>
    /// Rewrites, by reflection, the entity references held in one entity's component and buffer
    /// values, skipping managed components. Each struct's Entity fields, found recursively through
    /// nested structs, are cached per type, and every value is replaced by the map's result and
    /// written back.
    /// </summary>
    internal static class EntityRemap
    {
        private static readonly Dictionary<Type, FieldInfo[]> entityFields = new Dictionary<Type, FieldInfo[]>();

        /// <summary>The fields of a struct that hold entities, directly or in nested structs.</summary>
        private static FieldInfo[] Fields(Type type)
        {
            lock (entityFields)
            {
                if (!entityFields.TryGetValue(type, out var fields))
                {
                    var list = new List<FieldInfo>();
                    if (type.IsValueType && !type.IsPrimitive && !type.IsEnum)
                    {
                        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                        {
                            if (field.FieldType == typeof(Entity) || (field.FieldType.IsValueType && field.FieldType != type && Fields(field.FieldType).Length > 0))
                            {
                                list.Add(field);
                            }
                        }
                    }

                    fields = list.ToArray();
                    entityFields[type] = fields;
                }

                return fields;
            }
        }

        internal static bool HasEntities(Type type) => type == typeof(Entity) || Fields(type).Length > 0;

        internal static object Remap(object value, Func<Entity, Entity> map)
        {
            if (value is Entity entity)
            {
                return map(entity);
            }

            foreach (var field in Fields(value.GetType()))
            {
                field.SetValue(value, Remap(field.GetValue(value), map));
            }

            return value;
        }

        internal static void RemapEntity(EntityStore store, Entity entity, Func<Entity, Entity> map)
        {
            var info = store.GetInfo(entity);
            var chunk = info.Chunk;

            for (int i = 0; i < chunk.Columns.Length; i++)
            {
                var column = chunk.Columns[i];
                var typeInfo = chunk.Archetype.Infos[i];
                if (column == null || typeInfo.Kind == TypeManager.Kind.Managed || !HasEntities(typeInfo.ElementType ?? typeInfo.Type)) continue;

                if (typeInfo.Kind == TypeManager.Kind.Buffer)
                {
                    var buffer = column.Get(info.Index);
                    var items = (Array)buffer.GetType().GetField("Items").GetValue(buffer);
                    for (int j = 0; j < items.Length; j++) items.SetValue(Remap(items.GetValue(j), map), j);
                }
                else
                {
                    column.Set(info.Index, Remap(column.Get(info.Index), map));
                }
            }
        }
    }
}
