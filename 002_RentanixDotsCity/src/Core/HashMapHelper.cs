using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Core
{
    /// <summary>
    /// Flat grid cells of the ground plane (x, z) as hash keys.
    /// </summary>
    public static class HashMapHelper
    {
        public const float DefaultCellSize = 10f;

        public static int GetHashMapPosition(float3 position, float cellSize = DefaultCellSize)
        {
            return GetCellHash((int)math.floor(position.x / cellSize), (int)math.floor(position.z / cellSize));
        }

        /// <summary>
        /// The cell of position and its eight neighbours.
        /// </summary>
        public static NativeList<int> GetHashMapPosition9Cells(float3 position, float cellSize = DefaultCellSize)
        {
            return GetHashMapPosition9Cells(position, cellSize, cellSize, Allocator.Temp);
        }

        /// <summary>
        /// The distinct cells touched by a square of half-size offset around position; an offset
        /// up to the cell size gives the 3x3 block.
        /// </summary>
        public static NativeList<int> GetHashMapPosition9Cells(float3 position, float cellSize, float offset, Allocator allocator)
        {
            var cells = new NativeList<int>(9, allocator);
            GetHashMapPosition9Cells(ref cells, position, cellSize, offset);
            return cells;
        }

        public static void GetHashMapPosition9Cells(ref NativeList<int> cells, float3 position, float cellSize, float offset)
        {
            foreach (var offsetPosition in Offsets(position, offset))
            {
                var hash = GetHashMapPosition(offsetPosition, cellSize);

                if (!cells.Contains(hash))
                {
                    cells.Add(hash);
                }
            }
        }

        /// <summary>
        /// Appends to cells, as the NativeList overload does.
        /// </summary>
        public static void GetHashMapPosition9Cells(ref List<int> cells, float3 position, float cellSize, float offset)
        {
            foreach (var offsetPosition in Offsets(position, offset))
            {
                var hash = GetHashMapPosition(offsetPosition, cellSize);

                if (!cells.Contains(hash))
                {
                    cells.Add(hash);
                }
            }
        }

        private static IEnumerable<float3> Offsets(float3 position, float offset)
        {
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    yield return position + new float3(x * offset, 0, z * offset);
                }
            }
        }

        private static int GetCellHash(int x, int z)
        {
            return (x * 73856093) ^ (z * 19349663);
        }
    }
}
