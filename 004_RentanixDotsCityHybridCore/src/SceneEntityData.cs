using System;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A scene entity offered for picking: where it is and what picking it does.
    /// </summary>
    public struct SceneEntityData
    {
        public Entity Entity;
        public Vector3 Position;
        public Action OnClick;
    }
}
