using UnityEngine;

namespace Rentanix.Attributes
{
    /// <summary>
    /// Base of the scene objects whose fields carry the inspector attributes of this namespace.
    /// </summary>
    public abstract class MonoBehaviourBase : MonoBehaviour
    {
    }
}
