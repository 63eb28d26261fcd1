/*
 * Empty generic MonoBehaviour base whose TMonoObject must be a Component.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class SimpleTypedFactoryBase<TKey, TMonoObject> : MonoBehaviour where TMonoObject : Component
    {
    }
}
