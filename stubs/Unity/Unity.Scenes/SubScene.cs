// Stand-in for Unity.Scenes (Unity engine): just what this project calls.
using Unity.Entities;
using UnityEngine;

namespace Unity.Scenes
{
    /// <summary>
    /// The scene object that holds a sub-scene. Its authoring objects live under Content, which
    /// stays inactive as a sub-scene's objects are not live at run time; when enabled, the
    /// content is baked and its entities loaded into the default world.
    /// </summary>
    public class SubScene : MonoBehaviour
    {
        private Transform content;

        public Transform Content
        {
            get
            {
                if (content == null)
                {
                    var holder = new GameObject(name + " (content)");
                    holder.SetActive(false);
                    holder.transform.SetParent(transform, false);
                    content = holder.transform;
                }

                return content;
            }
        }

        public bool IsLoaded { get; private set; }

        /// <summary>The scene's id, which its entities' SceneSection and its section entities carry.</summary>
        public Hash128 SceneGUID
        {
            get
            {
                uint hash = 2166136261;
                foreach (var c in name) hash = (hash ^ c) * 16777619;
                return new Hash128 { x = hash, y = (uint)name.Length, z = 1, w = 1 };
            }
        }

        private void OnEnable()
        {
            if (!IsLoaded && World.DefaultGameObjectInjectionWorld != null)
            {
                BakingWorld.Bake(Content.gameObject, World.DefaultGameObjectInjectionWorld, SceneGUID);
                IsLoaded = true;
            }
        }
    }
}
