using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.Extensions
{
    public static class VectorExtensions
    {
        /// <summary>
        /// A segment from Start to End.
        /// </summary>
        public struct Line
        {
            public float3 Start;
            public float3 End;

            public Line(float3 start, float3 end)
            {
                Start = start;
                End = end;
            }
        }

        /// <summary>
        /// A rectangle seen from above, its corners A, B, C and D in order round its edge.
        /// </summary>
        public struct Square
        {
            public float3 A;
            public float3 B;
            public float3 C;
            public float3 D;

            public bool PointInRectangle3D(float3 point) => A.PointInRectangle3D(B, C, D, point);
        }

        /// <summary>
        /// The point on the ground plane: Y set to zero (UnityMathematicsExtension.Flat for float3).
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Vector3 Flat(this Vector3 vector)
        {
            return new Vector3(vector.x, 0, vector.z);
        }

        /// <summary>
        /// Whether the two points are the same within a hundredth of a millimetre.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEqual(this float3 a, float3 b)
        {
            return math.lengthsq(a - b) < 1e-10f;
        }

        /// <summary>
        /// Whether point lies, seen from above, in the rectangle with the corners a (this), b, c
        /// and d in order round its edge.
        /// </summary>
        public static bool PointInRectangle3D(this float3 a, float3 b, float3 c, float3 d, float3 point)
        {
            var ab = (b - a).Flat();
            var ad = (d - a).Flat();
            var ap = (point - a).Flat();
            var alongAb = math.dot(ap, ab);
            var alongAd = math.dot(ap, ad);
            return alongAb >= 0 && alongAb <= math.dot(ab, ab) && alongAd >= 0 && alongAd <= math.dot(ad, ad);
        }

        /// <summary>
        /// Where the segment crosses an edge of the square seen from above (the crossing nearest
        /// its start with nearestToStart, else the first edge's), or Vector3.zero.
        /// </summary>
        public static Vector3 LineWithSquareIntersect(this Line line, Square square, bool nearestToStart = false)
        {
            var result = Vector3.zero;
            var nearest = float.MaxValue;
            var corners = new[] { square.A, square.B, square.C, square.D };

            for (int i = 0; i < corners.Length; i++)
            {
                var point = GetIntersectionPointCoordinates3DSpaceWithCheckIntersection(line.Start, line.End, corners[i], corners[(i + 1) % corners.Length]);

                if (point != Vector3.zero && math.distancesq(line.Start, point) < nearest)
                {
                    result = point;
                    nearest = math.distancesq(line.Start, point);

                    if (!nearestToStart)
                    {
                        break;
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// The point of the line through linePoint along the unit lineDirection that is nearest to point.
        /// </summary>
        public static Vector3 NearestPointOnLine(this Vector3 linePoint, Vector3 lineDirection, Vector3 point)
        {
            return linePoint + lineDirection * Vector3.Dot(point - linePoint, lineDirection);
        }

        /// <summary>
        /// Crossing point of the segments p1-p2 and p3-p4 seen from above (height taken along the
        /// first segment), or Vector3.zero when they do not cross or are parallel.
        /// </summary>
        public static Vector3 GetIntersectionPointCoordinates3DSpaceWithCheckIntersection(Vector3 p1, Vector3 p2, Vector3 p3, Vector3 p4)
        {
            var d1 = new Vector2(p2.x - p1.x, p2.z - p1.z);
            var d2 = new Vector2(p4.x - p3.x, p4.z - p3.z);
            var denominator = d1.x * d2.y - d1.y * d2.x;

            if (Mathf.Abs(denominator) < 1e-6f)
            {
                return Vector3.zero;
            }

            var offset = new Vector2(p3.x - p1.x, p3.z - p1.z);
            var t = (offset.x * d2.y - offset.y * d2.x) / denominator;
            var u = (offset.x * d1.y - offset.y * d1.x) / denominator;

            if (t < 0 || t > 1 || u < 0 || u > 1)
            {
                return Vector3.zero;
            }

            return p1 + (p2 - p1) * t;
        }
    }
}
