// Stand-in for Unity.Entities (Unity engine): the baking of a sub-scene's authoring objects and the copy
// of the result into the running world, as the editor's baking and a sub-scene load do together.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Transforms;
using UnityEngine;

namespace Unity.Entities
{
    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    public class BakingSystemGroup : ComponentSystemGroup { }

    [WorldSystemFilter(WorldSystemFilterFlags.BakingSystem)]
    [UpdateAfter(typeof(BakingSystemGroup))]
    public class PostBakingSystemGroup : ComponentSystemGroup { }

    internal static class BakingWorld
    {
        private static Dictionary<Type, List<Type>> bakers;
        private static int bakersAssemblyCount;

        /// <summary>Every baker type in the loaded code, by the authoring type it bakes.</summary>
        private static List<Type> BakersFor(Type authoring)
        {
            if (bakers == null || bakersAssemblyCount != AppDomain.CurrentDomain.GetAssemblies().Length)
            {
                bakersAssemblyCount = AppDomain.CurrentDomain.GetAssemblies().Length;
                bakers = new Dictionary<Type, List<Type>>();
                foreach (var type in DefaultWorldInitialization.LoadedTypes())
                {
                    if (type.IsAbstract || type.ContainsGenericParameters) continue;

                    for (var b = type.BaseType; b != null; b = b.BaseType)
                    {
                        if (b.IsGenericType && b.GetGenericTypeDefinition() == typeof(Baker<>))
                        {
                            var target = b.GetGenericArguments()[0];
                            if (!bakers.TryGetValue(target, out var list)) bakers[target] = list = new List<Type>();
                            list.Add(type);
                            break;
                        }
                    }
                }
            }

            var found = new List<Type>();
            for (var t = authoring; t != null; t = t.BaseType)
            {
                if (bakers.TryGetValue(t, out var list)) found.AddRange(list);
            }

            return found;
        }

        /// <summary>
        /// Bakes the objects under the root (the root itself left out) and copies the resulting
        /// entities into the destination world. Every entity starts in section 0 of the scene;
        /// those a baking system put into a scene section other than 0 wait for their section to be
        /// requested (Unity.Scenes.SceneSections).
        /// </summary>
        public static void Bake(GameObject root, World destination, Hash128 sceneGuid = default)
        {
            var world = new World("Baking", WorldFlags.Conversion);
            var context = new BakingContext { World = world };
            var manager = world.EntityManager;
            var prefabRoots = new List<GameObject>();
            var pending = new Queue<(GameObject go, Transform container)>();

            // A GameObject outside the sub-scene is a prefab asset: its whole hierarchy is baked
            // too, into prefab entities. Prefabs are kept under an inactive holder, so the prefab's
            // root is the topmost object below an inactive one.
            Entity Primary(GameObject go)
            {
                if (context.Primary.TryGetValue(go, out var entity)) return entity;

                entity = manager.CreateEntity();
                context.Primary[go] = entity;

                if (!go.transform.IsChildOf(root.transform))
                {
                    var prefab = go.transform;
                    while (prefab.parent != null && prefab.parent.gameObject.activeSelf) prefab = prefab.parent;

                    if (!prefabRoots.Contains(prefab.gameObject))
                    {
                        prefabRoots.Add(prefab.gameObject);
                        foreach (var member in Hierarchy(prefab.gameObject)) pending.Enqueue((member, prefab.parent));
                    }
                }

                return entity;
            }

            context.Resolve = Primary;

            foreach (Transform child in root.transform)
            {
                foreach (var go in Hierarchy(child.gameObject)) pending.Enqueue((go, root.transform));
            }

            var baked = new HashSet<GameObject>();
            while (pending.Count > 0)
            {
                var (gameObject, container) = pending.Dequeue();
                if (!baked.Add(gameObject)) continue;

                var entity = Primary(gameObject);
                if (!ActiveUnder(gameObject.transform, container)) manager.AddComponent<Disabled>(entity);

                foreach (var component in gameObject.GetComponents<Component>())
                {
                    foreach (var bakerType in BakersFor(component.GetType()))
                    {
                        // Bakers of base authoring types are collected for every derived component
                        // here, so they always run; Unity runs a baker on derived types only when
                        // the baker carries the BakeDerivedTypes attribute.
                        var baker = (IBaker)Activator.CreateInstance(bakerType, true);
                        baker.Context = context;
                        baker.Authoring = component;
                        baker.BakeInternal(component);
                    }
                }
            }

            AddTransforms(context);

            foreach (var entity in manager.Store.AllEntities().ToList())
            {
                manager.AddSharedComponent(entity, new SceneSection { SceneGUID = sceneGuid });
            }

            // Objects under a scene section component, with their additional entities, go into that section of the scene.
            foreach (var (owner, entity) in context.Primary.Select(p => (p.Key, p.Value)).Concat(context.Additional.Select(a => (a.owner, a.entity))))
            {
                for (var t = owner.transform; t != null && t != root.transform; t = t.parent)
                {
                    var section = t.GetComponent<SceneSectionComponent>();
                    if (section == null) continue;
                    manager.AddSharedComponent(entity, new SceneSection { SceneGUID = sceneGuid, Section = section.SectionIndex });
                    break;
                }
            }

            foreach (var prefab in prefabRoots)
            {
                var members = Hierarchy(prefab).Select(go => context.Primary[go]).ToArray();
                foreach (var member in members) manager.AddComponent<Prefab>(member);
                var group = manager.AddBuffer<LinkedEntityGroup>(members[0]);
                foreach (var member in members) group.Add(member);
            }

            RunBakingSystems(world);

            foreach (var entity in context.BakingOnly) manager.DestroyEntity(entity);
            Unity.Scenes.SceneSections.Load(world, destination, sceneGuid);
        }

        private static IEnumerable<GameObject> Hierarchy(GameObject root)
        {
            yield return root;
            foreach (Transform child in root.transform)
            {
                foreach (var go in Hierarchy(child.gameObject)) yield return go;
            }
        }

        private static bool ActiveUnder(Transform transform, Transform container)
        {
            for (var t = transform; t != null && t != container; t = t.parent)
            {
                if (!t.gameObject.activeSelf) return false;
            }

            return true;
        }

        /// <summary>Transform components as the usage flags the bakers asked for need them.</summary>
        private static void AddTransforms(BakingContext context)
        {
            var manager = context.World.EntityManager;

            foreach (var pair in context.Usage)
            {
                var go = pair.Key;
                var flags = pair.Value;
                var entity = context.Primary[go];
                if (flags == TransformUsageFlags.None || (flags & TransformUsageFlags.ManualOverride) != 0) continue;

                // The authoring scale is dropped. LocalToWorld and LocalTransform get only
                // position and rotation here, and no PostTransformMatrix is ever added. Unity
                // carries the scale into LocalTransform and LocalToWorld, and adds a
                // PostTransformMatrix for non-uniform scale.
                manager.AddComponent<LocalToWorld>(entity);
                manager.SetComponentData(entity, new LocalToWorld { World = LocalTransform.FromPositionRotation(go.transform.position, go.transform.rotation) });

                if ((flags & (TransformUsageFlags.Dynamic | TransformUsageFlags.NonUniformScale)) == 0)
                {
                    continue;
                }

                var parent = go.transform.parent;
                bool dynamicParent = parent != null && context.Usage.TryGetValue(parent.gameObject, out var parentFlags) && (parentFlags & TransformUsageFlags.Dynamic) != 0;
                var local = dynamicParent
                    ? LocalTransform.FromPositionRotation(go.transform.localPosition, go.transform.localRotation)
                    : LocalTransform.FromPositionRotation(go.transform.position, go.transform.rotation);
                manager.AddComponentData(entity, local);

                if (dynamicParent)
                {
                    manager.AddComponentData(entity, new Parent { Value = context.Primary[parent.gameObject] });
                }
            }

            foreach (var (entity, owner, flags) in context.Additional)
            {
                if ((flags & (TransformUsageFlags.Dynamic | TransformUsageFlags.NonUniformScale)) == 0) continue;

                manager.AddComponentData(entity, LocalTransform.FromPositionRotation(owner.transform.position, owner.transform.rotation));
                manager.AddComponent<LocalToWorld>(entity);
            }
        }

        private static void RunBakingSystems(World world)
        {
            var types = DefaultWorldInitialization.GetAllSystems(WorldSystemFilterFlags.BakingSystem | WorldSystemFilterFlags.PostBakingSystem)
                .Where(t => t != typeof(BakingSystemGroup) && t != typeof(PostBakingSystemGroup));
            var baking = world.CreateSystemManaged<BakingSystemGroup>();
            var postBaking = world.CreateSystemManaged<PostBakingSystemGroup>();

            foreach (var type in types)
            {
                var groupType = type.GetCustomAttribute<UpdateInGroupAttribute>()?.GroupType
                    ?? ((DefaultWorldInitialization.Filter(type) & WorldSystemFilterFlags.PostBakingSystem) != 0 ? typeof(PostBakingSystemGroup) : typeof(BakingSystemGroup));
                var group = (ComponentSystemGroup)world.GetOrCreateSystemManaged(groupType);
                group.AddSystemToUpdateList(world.GetOrCreateSystem(type));
            }

            baking.m_State.Update();
            postBaking.m_State.Update();
        }

        /// <summary>
        /// Copies baked entities, without their baking-only components, with their entity references
        /// remapped through the map (which gets the copies); references to entities not copied become null.
        /// </summary>
        internal static List<Entity> CopyInto(World source, World destination, IEnumerable<Entity> entities, Dictionary<Entity, Entity> map)
        {
            var from = source.EntityManager.Store;
            var to = destination.EntityManager.Store;
            var copies = new List<Entity>();

            foreach (var entity in entities.Where(e => !from.GetInfo(e).Chunk.Archetype.IsSystem).ToList())
            {
                var info = from.GetInfo(entity);
                var archetype = info.Chunk.Archetype;
                var kept = archetype.Types.Where((t, i) => !archetype.Infos[i].TemporaryBaking).ToArray();
                var target = to.GetArchetype(kept);
                var shared = target.SharedPositions.Select(p => from.GetSharedOf(info.Chunk, target.Types[p])).ToArray();
                var copy = to.Create(target, shared);
                var copyInfo = to.GetInfo(copy);

                for (int i = 0; i < copyInfo.Chunk.Columns.Length; i++)
                {
                    copyInfo.Chunk.Columns[i]?.CloneFrom(info.Chunk.Column(target.Types[i]), info.Index, copyInfo.Index);
                }

                map[entity] = copy;
                copies.Add(copy);
            }

            foreach (var copy in copies)
            {
                EntityRemap.RemapEntity(to, copy, e => map.TryGetValue(e, out var mapped) ? mapped : e.Index < 0 ? e : Entity.Null);
            }

            return copies;
        }
    }
}
