// Stand-in for NativeMovementPlane (A* Pathfinding Project): a movement plane given by its rotation.
using Unity.Mathematics;

namespace Pathfinding.Util
{
    public struct NativeMovementPlane
    {
        public quaternion rotation;

        public NativeMovementPlane(quaternion rotation)
        {
            this.rotation = rotation;
        }
    }
}
