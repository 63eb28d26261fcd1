// Stand-in for Int3 (A* Pathfinding Project): a node position in whole thousandths of a world unit.
using System;
using UnityEngine;

namespace Pathfinding
{
    public struct Int3
    {
        private const float Precision = 1000f;

        public int x;
        public int y;
        public int z;

        public static explicit operator Int3(Vector3 v)
        {
            return new Int3 { x = (int)MathF.Round(v.x * Precision), y = (int)MathF.Round(v.y * Precision), z = (int)MathF.Round(v.z * Precision) };
        }

        public static explicit operator Vector3(Int3 v)
        {
            return new Vector3(v.x / Precision, v.y / Precision, v.z / Precision);
        }
    }
}
