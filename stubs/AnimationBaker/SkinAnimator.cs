// Stand-in for the GPU crowd animation baker package (Rentanix.AnimationBaker): just what this project calls.
// It keeps the animation state and bounds the project sets and reads; nothing is baked or drawn.
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.AnimationBaker.Entities
{
    /// <summary>The entity is skinned and animated on the GPU.</summary>
    public struct GPUSkinTag : IComponentData, IEnableableComponent
    {
    }

    /// <summary>A transition between two GPU animations is under way.</summary>
    public struct HasAnimTransitionTag : IComponentData, IEnableableComponent
    {
    }

    /// <summary>The GPU animation an entity plays: its skin, the clip (by hash) and when it started.</summary>
    public struct SkinAnimatorData : IComponentData
    {
        public int SkinIndex;
        public int CurrentAnimationHash;
        public bool UniqueAnimation;
        public float StartAnimationTime;
    }

    /// <summary>Hands the baked skins' clips and bounds to the systems (its Singleton), as a CrowdSkinFactory fills it.</summary>
    [DisableAutoCreation]
    public partial class CrowdSkinProviderSystem : SystemBase
    {
        public struct ClipData
        {
            public float ClipLength;
        }

        public struct Singleton : IComponentData
        {
            public NativeHashMap<int2, ClipData> Clips;
            public NativeArray<AABB> Bounds;

            /// <summary>The clip of the skin with this animation hash; the index picks the skin's mesh (LOD), which shares its clips.</summary>
            public ClipData GetClipData(int skinIndex, int animationHash, int index)
            {
                return Clips.TryGetValue(new int2(skinIndex, animationHash), out var clip) ? clip : default;
            }

            public AABB GetBounds(int skinIndex)
            {
                return Bounds[skinIndex];
            }
        }

        public void Initialize(CharacterAnimationContainer container)
        {
            var singleton = new Singleton
            {
                Clips = new NativeHashMap<int2, ClipData>(8, Allocator.Persistent),
                Bounds = new NativeArray<AABB>(container.Skins.Count, Allocator.Persistent),
            };

            for (int i = 0; i < container.Skins.Count; i++)
            {
                var skin = container.Skins[i];
                singleton.Bounds[i] = new AABB { Center = skin.Bounds.center, Extents = skin.Bounds.extents };

                foreach (var clip in skin.Clips)
                {
                    singleton.Clips[new int2(i, UnityEngine.Animator.StringToHash(clip.Guid))] = new ClipData { ClipLength = clip.Length };
                }
            }

            EntityManager.AddComponentData(SystemHandle, singleton);
        }

        protected override void OnDestroy()
        {
            if (EntityManager.HasComponent<Singleton>(SystemHandle))
            {
                var singleton = EntityManager.GetComponentData<Singleton>(SystemHandle);
                singleton.Clips.Dispose();
                singleton.Bounds.Dispose();
            }
        }

        protected override void OnUpdate()
        {
        }
    }
}
