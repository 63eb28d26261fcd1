/*
 * Typed factory base whose keys are strings, for component-typed pooled objects.
 */
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class SimpleStringKeyFactoryBase<TMonoObject> : SimpleTypedFactoryBase<string, TMonoObject>
        where TMonoObject : Component
    {
    }
}
