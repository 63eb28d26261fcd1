// Stand-in for UnityEngine.Camera (Unity engine): view and projection math; nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        private static readonly List<Camera> s_cameras = new List<Camera>();
        private float? _aspect;

        // Also reached by clones made by Instantiate.
        internal override void Register()
        {
            base.Register();
            s_cameras.Add(this);
        }

        // The first enabled camera on an active object tagged "MainCamera", as Unity.
        public static Camera main
        {
            get
            {
                foreach (var camera in s_cameras)
                {
                    if (camera.isActiveAndEnabled && camera.CompareTag("MainCamera"))
                    {
                        return camera;
                    }
                }

                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;

        public float aspect
        {
            get => _aspect ?? (float)Screen.width / Screen.height;
            set => _aspect = value;
        }

        // OpenGL-style, as Unity reports it.
        public Matrix4x4 projectionMatrix => orthographic
            ? Matrix4x4.Ortho(-orthographicSize * aspect, orthographicSize * aspect, -orthographicSize, orthographicSize, nearClipPlane, farClipPlane)
            : Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane);

        // The camera looks down +z in the world; view space looks down -z, so z is flipped.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * transform.worldToLocalMatrix;

        internal override void DestroyNow()
        {
            s_cameras.Remove(this);
            base.DestroyNow();
        }

        public Ray ScreenPointToRay(Vector3 pos)
        {
            Matrix4x4 inverse = (projectionMatrix * worldToCameraMatrix).inverse;
            float x = pos.x / Screen.width * 2f - 1f, y = pos.y / Screen.height * 2f - 1f;
            Vector3 near = inverse.MultiplyPoint(new Vector3(x, y, -1f)), far = inverse.MultiplyPoint(new Vector3(x, y, 1f));
            return new Ray(near, far - near);
        }
    }
}
