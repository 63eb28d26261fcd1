/*
 * Camera view-projection matrix, read by the cull job as a singleton.
 */
using Unity.Entities;

namespace Rentanix.DotsCity.Core
{
    public struct CameraData : IComponentData
    {
        public UnityEngine.Matrix4x4 ViewProjectionMatrix;
    }
}
