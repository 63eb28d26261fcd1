using System.Collections.Generic;

namespace Rentanix.Collections.Dictionary
{
    /// <summary>
    /// A dictionary kept in a serialized asset; derived classes fix its key and value types.
    /// </summary>
    public abstract class AbstractSerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }
}
