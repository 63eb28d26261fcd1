// Stand-in for Unity.Scenes (Unity engine): scene sections of a baked sub-scene, loaded and unloaded
// as their section entities are requested (RequestSceneLoaded), as the engine's scene system does.
using System.Collections.Generic;
using System.Linq;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace Unity.Entities
{
    /// <summary>Puts the sub-scene objects it is on, and those below it, into a section of the scene.</summary>
    public class SceneSectionComponent : UnityEngine.MonoBehaviour
    {
        public int SectionIndex;
    }

    /// <summary>The section entity of a loaded scene: which scene and section, and the box around its entities.</summary>
    public struct SceneSectionData : IComponentData
    {
        public Hash128 SceneGUID;
        public int SubSectionIndex;
        public MinMaxAABB BoundingVolume;
    }

    /// <summary>On a section entity: the section is to be loaded; without it the section is unloaded.</summary>
    public struct RequestSceneLoaded : IComponentData
    {
        public SceneLoadFlags LoadFlags;
    }

    [System.Flags]
    public enum SceneLoadFlags
    {
        LoadAdditive = 1,
    }
}

namespace Unity.Scenes
{

    /// <summary>The baked scenes whose sections stream: the baking result stays as the scene's data on disk would.</summary>
    internal static class SceneSections
    {
        private sealed class Scene
        {
            public World Baked;
            public World Destination;
            public Hash128 Guid;
            public readonly Dictionary<Entity, Entity> Map = new Dictionary<Entity, Entity>();
            public readonly Dictionary<int, Entity> SectionEntities = new Dictionary<int, Entity>();
            public readonly HashSet<int> Loaded = new HashSet<int>();
        }

        private static readonly List<Scene> scenes = new List<Scene>();

        private static int SectionOf(World world, Entity entity)
        {
            var manager = world.EntityManager;
            return manager.HasComponent<SceneSection>(entity) ? manager.GetSharedComponent<SceneSection>(entity).Section : 0;
        }

        /// <summary>
        /// Loads section 0 (the entities with no section too) and, when the scene has other sections,
        /// makes a section entity per section; section 0's is requested, the others load when requested.
        /// </summary>
        internal static void Load(World baked, World destination, Hash128 guid)
        {
            var scene = new Scene { Baked = baked, Destination = destination, Guid = guid };
            var entities = baked.EntityManager.Store.AllEntities().ToList();
            var sections = entities.Select(e => SectionOf(baked, e)).Distinct().OrderBy(s => s).ToList();

            Copy(scene, 0);

            if (sections.All(s => s == 0))
            {
                baked.Dispose();
                return;
            }

            var manager = destination.EntityManager;
            foreach (var section in sections)
            {
                var box = new MinMaxAABB { Min = new float3(float.MaxValue), Max = new float3(float.MinValue) };
                foreach (var entity in entities.Where(e => SectionOf(baked, e) == section && baked.EntityManager.HasComponent<LocalToWorld>(e)))
                {
                    var position = baked.EntityManager.GetComponentData<LocalToWorld>(entity).Position;
                    box.Min = new float3(System.Math.Min(box.Min.x, position.x), System.Math.Min(box.Min.y, position.y), System.Math.Min(box.Min.z, position.z));
                    box.Max = new float3(System.Math.Max(box.Max.x, position.x), System.Math.Max(box.Max.y, position.y), System.Math.Max(box.Max.z, position.z));
                }

                var sectionEntity = manager.CreateEntity();
                manager.AddComponentData(sectionEntity, new SceneSectionData { SceneGUID = guid, SubSectionIndex = section, BoundingVolume = box });
                if (section == 0) manager.AddComponentData(sectionEntity, new RequestSceneLoaded { LoadFlags = SceneLoadFlags.LoadAdditive });
                scene.SectionEntities[section] = sectionEntity;
            }

            scenes.Add(scene);
        }

        private static void Copy(Scene scene, int section)
        {
            var entities = scene.Baked.EntityManager.Store.AllEntities().Where(e => SectionOf(scene.Baked, e) == section);
            BakingWorld.CopyInto(scene.Baked, scene.Destination, entities, scene.Map);
            scene.Loaded.Add(section);
        }

        private static void Unload(Scene scene, int section)
        {
            foreach (var pair in scene.Map.Where(p => SectionOf(scene.Baked, p.Key) == section).ToList())
            {
                scene.Destination.EntityManager.DestroyEntity(pair.Value);
                scene.Map.Remove(pair.Key);
            }

            scene.Loaded.Remove(section);
        }

        /// <summary>Loads the requested sections that are not loaded and unloads the loaded ones no longer requested.</summary>
        internal static void Update(World world)
        {
            var manager = world.EntityManager;
            scenes.RemoveAll(s => !s.Destination.IsCreated);

            foreach (var scene in scenes.Where(s => s.Destination == world))
            {
                foreach (var (section, entity) in scene.SectionEntities)
                {
                    bool requested = manager.Exists(entity) && manager.HasComponent<RequestSceneLoaded>(entity);

                    if (requested && !scene.Loaded.Contains(section)) Copy(scene, section);
                    else if (!requested && scene.Loaded.Contains(section)) Unload(scene, section);
                }
            }
        }
    }

    /// <summary>The engine's scene streaming: applies section requests once per frame, after the begin-initialization command buffer.</summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    [UpdateAfter(typeof(BeginInitializationEntityCommandBufferSystem))]
    public partial class SceneSectionStreamingSystem : SystemBase
    {
        protected override void OnUpdate() => SceneSections.Update(World);
    }
}
