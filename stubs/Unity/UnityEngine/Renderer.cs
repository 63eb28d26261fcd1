// Stand-in for UnityEngine.Renderer (Unity engine): keeps its settings and local bounds; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        /// <summary>
        /// A plain property here, unlike Unity, whose getter gives this renderer its own copy of
        /// the shared material.
        /// </summary>
        public Material material { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public Bounds localBounds { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        // The world box around localBounds placed by the object's transform.
        public Bounds bounds
        {
            get
            {
                var toWorld = transform.localToWorldMatrix;
                Vector3 e = localBounds.extents;
                Vector3 x = toWorld.MultiplyVector(new Vector3(e.x, 0f, 0f)), y = toWorld.MultiplyVector(new Vector3(0f, e.y, 0f)), z = toWorld.MultiplyVector(new Vector3(0f, 0f, e.z));
                var extents = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
                return new Bounds(toWorld.MultiplyPoint3x4(localBounds.center), extents * 2f);
            }
        }
    }
}
