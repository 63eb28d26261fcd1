/*
 * Abstract system base that exposes its job dependency handle publicly, so other code can read it.
 */
using Unity.Entities;
using Unity.Jobs;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity
{
    public abstract class SimpleSystemBase : SystemBase
    {
        public JobHandle GetDependency()
        {
            return Dependency;
        }

        [Preserve]
        protected SimpleSystemBase()
        {
        }
    }
}
