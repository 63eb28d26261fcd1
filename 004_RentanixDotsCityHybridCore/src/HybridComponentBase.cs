using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// A reusable piece of a GameObject-made entity: an asset listed on the object's runtime entity
    /// authoring that, as an IRuntimeEntityComponentSetProvider and IRuntimeInitEntity, gives the
    /// entity its components and values.
    /// </summary>
    public abstract class HybridComponentBase : ScriptableObject
    {
    }
}
