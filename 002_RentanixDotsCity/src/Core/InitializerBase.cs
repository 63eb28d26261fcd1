/*
 * MonoBehaviour base with empty, overridable initialize and dispose hooks.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class InitializerBase : MonoBehaviour
    {
        public virtual void Initialize() { }

        public virtual void Dispose() { }
    }
}
