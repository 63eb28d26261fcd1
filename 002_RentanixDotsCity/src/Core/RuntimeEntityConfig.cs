/*
 * Config component that runs the inherited Create once when Unity calls Start.
 */
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class RuntimeEntityConfig : RuntimeEntityConfigBase
    {
        private void Start()
        {
            Create();
        }
    }
}
