/*
 * Once per frame, first in the cull group, the system writes the main camera's world-to-clip
 * matrix into a singleton it made at creation.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Keeps the CameraData singleton at the main camera's view-projection matrix, for culling.
    /// </summary>
    [UpdateInGroup(typeof(CullSimulationGroup), OrderFirst = true)]
    [DisableAutoCreation]
    public partial class CameraDataSystem : SystemBase
    {
        protected override void OnCreate()
        {
            // Made empty so the singleton exists before any camera is found.
            EntityManager.CreateSingleton(new CameraData());
        }

        protected override void OnUpdate()
        {
            var camera = Camera.main;

            // With no camera tagged MainCamera, the last matrix is kept.
            if (camera != null)
            {
                // Projection times world-to-camera maps world points to clip space, and the order
                // matters.
                SystemAPI.SetSingleton(new CameraData { ViewProjectionMatrix = camera.projectionMatrix * camera.worldToCameraMatrix });
            }
        }
    }
}
