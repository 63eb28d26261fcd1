/*
 * Typed factory base whose key type is fixed to an enum, for component-typed pooled objects.
 */
using System;
using UnityEngine;

namespace Rentanix.DotsCity.Core
{
    public abstract class SimpleEnumKeyFactoryBase<TEnum, TMonoObject> : SimpleTypedFactoryBase<TEnum, TMonoObject>
        where TEnum : Enum
        where TMonoObject : Component
    {
    }
}
