using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.CityEditor.Road
{
    /// <summary>
    /// Polyline helpers for road generation.
    /// </summary>
    public static class RoadUtils
    {
        public interface IRoadProcessor
        {
            /// <summary>
            /// waypointIndex is the first waypoint of the piece the sample lies on.
            /// </summary>
            void Process(Vector3 position, int waypointIndex);
        }

        /// <summary>
        /// Calls the processor every interval metres along the polyline, starting at its first
        /// point. The processor may insert waypoints after the current one; the walk then goes on
        /// along the shortened piece.
        /// </summary>
        public static void IterateAlongRoad<T>(List<Vector3> points, float interval, ref T processor) where T : struct, IRoadProcessor
        {
            var distanceOnPiece = 0f;

            for (int i = 0; i < points.Count - 1; i++)
            {
                while (true)
                {
                    var start = points[i];
                    var pieceLength = Vector3.Distance(start, points[i + 1]);

                    if (distanceOnPiece > pieceLength)
                    {
                        distanceOnPiece -= pieceLength;
                        break;
                    }

                    var end = points[i + 1];
                    var position = pieceLength > 0 ? Vector3.Lerp(start, end, distanceOnPiece / pieceLength) : start;
                    processor.Process(position, i);
                    distanceOnPiece += interval;
                }
            }
        }

        /// <summary>
        /// Removes, in place, points closer than minPointDistance to the last kept one and inner
        /// points where the line bends less than angle degrees, as long as the kept points stay
        /// at most distance apart. At least minPointCount points remain.
        /// </summary>
        public static void StripPoints(List<Vector3> points, float angle, float distance, int minPointCount, float minPointDistance)
        {
            for (int i = points.Count - 2; i > 0 && points.Count > minPointCount; i--)
            {
                if (Vector3.Distance(points[i], points[i + 1]) < minPointDistance)
                {
                    points.RemoveAt(i);
                }
            }

            for (int i = 1; i < points.Count - 1 && points.Count > minPointCount;)
            {
                var bend = Vector3.Angle(points[i] - points[i - 1], points[i + 1] - points[i]);

                if (bend < angle && Vector3.Distance(points[i - 1], points[i + 1]) <= distance)
                {
                    points.RemoveAt(i);
                }
                else
                {
                    i++;
                }
            }
        }

        public static float GetLineLength(List<Vector3> points)
        {
            var length = 0f;

            for (int i = 1; i < points.Count; i++)
            {
                length += Vector3.Distance(points[i - 1], points[i]);
            }

            return length;
        }
    }
}
