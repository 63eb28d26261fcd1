// Stand-in for the GPU crowd animation baker package (Rentanix.AnimationBaker): just what this project calls.
// The container lists each skin's bounds, clips and ragdoll; no mesh or texture is baked.
using System;
using System.Collections.Generic;
using Rentanix.AnimationBaker.Entities;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.AnimationBaker
{
    /// <summary>The baked skins of a crowd: each one's bounds, clips (by GUID) and ragdoll prefab.</summary>
    public class CharacterAnimationContainer : ScriptableObject
    {
        [Serializable]
        public class Clip
        {
            public string Guid;
            public float Length;
        }

        [Serializable]
        public class Skin
        {
            public Bounds Bounds;
            public List<Clip> Clips = new List<Clip>();
            public GameObject Ragdoll;
        }

        [SerializeField] private List<Skin> skins = new List<Skin>();

        public List<Skin> Skins => skins;

        public List<T> GetRagdollPrefabs<T>() where T : Component
        {
            var prefabs = new List<T>();

            foreach (var skin in skins)
            {
                prefabs.Add(skin.Ragdoll != null ? skin.Ragdoll.GetComponent<T>() : null);
            }

            return prefabs;
        }
    }

    /// <summary>Scene object of the baked crowd skins: on awake it hands them to the default world (CrowdSkinProviderSystem).</summary>
    public class CrowdSkinFactory : MonoBehaviour
    {
        [SerializeField] private CharacterAnimationContainer characterAnimationContainer;

        public CharacterAnimationContainer CharacterAnimationContainer { get => characterAnimationContainer; set => characterAnimationContainer = value; }

        public int SkinCount => characterAnimationContainer != null ? characterAnimationContainer.Skins.Count : 0;

        protected virtual void Awake()
        {
            if (characterAnimationContainer != null)
            {
                World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged<CrowdSkinProviderSystem>().Initialize(characterAnimationContainer);
            }
        }
    }
}
