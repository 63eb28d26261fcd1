using Rentanix.Extensions;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Level
{
    /// <summary>
    /// Mirror collider component needs for setting the source mirror node to get the actual collider center for the spawned physics collider.
    /// </summary>
    public class MirrorPhysicsObject : MonoBehaviour
    {
        [SerializeField] private int sourceNodeHash;

        public int SourceNodeHash
        {
            get
            {
                return sourceNodeHash;
            }

            set
            {
                sourceNodeHash = value;
                // Marks the object dirty so that a value set through the editor is saved.
                EditorSaver.SetObjectDirty(this);
            }
        }
    }
}
