/*
 * Generates road geometry at run time from polylines. GetTempStraight takes a segment and two
 * nodes for a path, CutSegment shortens either end and moves its node, and
 * GenerateStraightSegmentFromTempPath lays lane paths and walkways along the line.
 * GenerateAutoCrossroad makes or rebuilds a crossroad over a set of road ends, with turn curves
 * and walkway corners. Objects come from the shared pools when they hold any and are made new
 * otherwise. The lists used while generating are per thread, so the generators that use them call
 * Warmup first on their own thread.
 */
using Rentanix.CityEditor.Road;
using Rentanix.CityEditor.Utils;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.Gameplay.Config.Road;
using Rentanix.Gameplay.Road;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Road.Custom
{
    /// <summary>
    /// Road geometry for runtime generation: straight roads along a polyline and crossroads
    /// joining road ends. Runs on worker threads; it touches no scene objects. Segment nodes face
    /// out of their segment, so a crossroad node is the inverse of the road node it joins and the
    /// lanes of both lie on the same points.
    /// </summary>
    public static class RuntimeGenerationUtils
    {
        public struct GenerationSettings
        {
            /// <summary>
            /// Speed limits in km/h.
            /// </summary>
            public float StraightSpeedLimit;
            /// <summary>
            /// Passed to SetSpeedLimitByKmh for every crossroad path that is not straight, as
            /// StraightSpeedLimit is for the straight ones.
            /// </summary>
            public float TurnSpeedLimit;
            public float NodeSpacing;
            /// <summary>
            /// Width of the pedestrian nodes made at crossroad corners and crosswalks.
            /// </summary>
            public float NodeWidth;
            /// <summary>
            /// Pull of the curve of left turns: x to the side, z along the entry direction.
            /// </summary>
            public Vector3 PathCornerOffset;
        }

        /// <summary>
        /// A pool may be null, in which case Pop gives null and a new object is made; Pop locks
        /// each stack on itself while taking from it.
        /// </summary>
        public static Stack<PathData> PathPool;
        public static Stack<PedestrianNodeData> PedestrianNodePool;
        public static Stack<TrafficNodeData> TrafficNodeDataPool;
        public static Stack<RuntimeSegmentCustom> SegmentPool;

        /// <summary>
        /// Turn curves and U-turns are split into this many pieces, which gives seven waypoints
        /// each.
        /// </summary>
        private const int TurnSegments = 6;
        /// <summary>
        /// In degrees: a turn within 30 degrees either way counts as straight, so every entry lane
        /// gets a path for it.
        /// </summary>
        private const float StraightAngle = 30f;

        /// <summary>
        /// ThreadStatic fields start null on every thread, so Warmup creates them on the calling
        /// thread instead of an initializer, which would run on one thread only.
        /// </summary>
        [System.ThreadStatic] private static List<Vector3> tempPoints;
        [System.ThreadStatic] private static List<PathData> tempPaths;

        public static void Warmup()
        {
            tempPoints ??= new List<Vector3>(64);
            tempPaths ??= new List<PathData>(32);
        }

        /// <summary>
        /// A two-node segment over the polyline of path (kept as TempPath), without lanes yet.
        /// </summary>
        public static RuntimeSegmentCustom GetTempStraight(PathData path, RoadSceneUtils.BaseSettings settings)
        {
            var segment = Pop(SegmentPool) ?? new RuntimeSegmentCustom();
            segment.TempPath = path;

            for (int i = 0; i < 2; i++)
            {
                var node = Pop(TrafficNodeDataPool) ?? new TrafficNodeData();
                node.Init(segment, i, settings);
                node.IsEndOfOneWay = settings.IsOneWay && i == 1;

                if (i == 1)
                {
                    // Node 1 faces the other way, so its pair of lane counts is swapped: (2, 1) at
                    // node 0 becomes (1, 2) at node 1.
                    node.LaneCountData = new Vector2Int(node.LaneCountData.y, node.LaneCountData.x);
                }

                segment.Nodes.Add(node);
            }

            // PlaceEnds must come first, because the segment position is the midpoint of the two
            // node positions it sets.
            PlaceEnds(segment);
            segment.Position = (segment.GetNode(0).Position + segment.GetNode(1).Position) / 2f;
            return segment;
        }

        /// <summary>
        /// Lane paths both ways along TempPath (one way only on one-way roads) and, when asked,
        /// walkways on both sides. The nodes are kept.
        /// </summary>
        public static void GenerateStraightSegmentFromTempPath(RuntimeSegmentCustom segment, RoadSceneUtils.StraightSegmentSettings settings)
        {
            Warmup();
            // Re-placing the nodes keeps them on the current ends of TempPath before lane
            // positions are read from them.
            PlaceEnds(segment);
            var points = segment.TempPath.Waypoints;
            var pathIndex = 0;

            for (int nodeIndex = 0; nodeIndex < 2; nodeIndex++)
            {
                var node = segment.GetNode(nodeIndex);
                var other = segment.GetNode(1 - nodeIndex);
                tempPaths.Clear();

                for (int lane = 0; lane < node.GetLaneCount(false); lane++)
                {
                    var path = Pop(PathPool) ?? new PathData();
                    path.SourceLaneIndex = lane;
                    // Extra lanes merge into the last lane at the far end: three lanes into two
                    // connect 0 to 0, 1 to 1 and 2 to 1.
                    path.ConnectedLaneIndex = System.Math.Min(lane, other.GetLaneCount(true) - 1);
                    path.ConnectedNodeIndex = other.LocalNodeIndex;
                    path.SpeedLimit = segment.TempPath.SpeedLimit;
                    path.RoadId = segment.TempPath.RoadId;
                    // Paths leaving node 1 run back along the polyline, so Offset walks it
                    // reversed, starting at that node's lane position.
                    Offset(points, node.GetLanePosition(lane), nodeIndex == 1, path.Waypoints);
                    path.StartPosition = node.GetLanePosition(lane);
                    path.EndPosition = other.GetLanePosition(path.ConnectedLaneIndex, true);
                    tempPaths.Add(path);
                }

                segment.AddPaths(node, tempPaths, ref pathIndex);
            }

            var first = segment.GetNode(0);
            var last = segment.GetNode(1);

            // Only the first node's AddPedestrianNodes decides whether walkways are built.
            if (settings.AddPedestrianAlongLine && first.AddPedestrianNodes)
            {
                for (int side = -1; side <= 1; side += 2)
                {
                    tempPoints.Clear();
                    var start = first.GetCrosswalkPosition(side);
                    // The far node faces the opposite way, so -side there is the same side of the
                    // road as side here.
                    var end = last.GetCrosswalkPosition(-side);
                    var walk = new List<Vector3>();
                    Offset(points, start, false, walk);
                    // The offset ends are replaced by the exact crosswalk positions, so the
                    // walkway meets the crosswalk nodes.
                    walk[0] = start;
                    walk[walk.Count - 1] = end;
                    Resample(walk, settings.PedestrianNodeSpacing, tempPoints);
                    AddWalkway(segment, tempPoints, settings.CrosswalkWidth);
                }
            }
        }

        /// <summary>
        /// Moves the node's end of TempPath back by distance along the line (keeping a little of
        /// it) and the node with it.
        /// </summary>
        public static void CutSegment(RuntimeSegmentCustom segment, TrafficNodeData node, float distance)
        {
            var points = segment.TempPath.Waypoints;
            var fromEnd = segment.GetNodeIndex(node) == 1;

            // Reversing puts the node's end at index 0 for the trimming below; the line is
            // reversed back afterwards.
            if (fromEnd)
            {
                points.Reverse();
            }

            // The cut never takes the whole line: at least 0.05 of its length is always left.
            distance = System.Math.Min(distance, RoadUtils.GetLineLength(points) - 0.05f);

            // Whole pieces are dropped while more than two points remain, then the first point
            // slides along the next piece by what is left. With points at z 0, 4 and 10 and a
            // distance of 6, the piece of 4 is dropped and the new first point lands at z 6.
            while (distance > 0 && points.Count > 2 && Vector3.Distance(points[0], points[1]) <= distance)
            {
                distance -= Vector3.Distance(points[0], points[1]);
                points.RemoveAt(0);
            }

            if (distance > 0)
            {
                points[0] += (points[1] - points[0]).normalized * distance;
            }

            if (fromEnd)
            {
                points.Reverse();
            }

            PlaceEnds(segment);
        }

        /// <summary>
        /// A crossroad whose node i is the inverse of roadNodes[i] and links back to it; crossroads
        /// of three or more roads get the light container.
        /// </summary>
        public static RuntimeSegmentCustom GenerateAutoCrossroad(List<TrafficNodeData> roadNodes, SharedLightStateContainer lightStateContainer, GenerationSettings settings)
        {
            var crossroad = Pop(SegmentPool) ?? new RuntimeSegmentCustom();
            var center = Vector3.zero;

            for (int i = 0; i < roadNodes.Count; i++)
            {
                crossroad.Nodes.Add(Pop(TrafficNodeDataPool) ?? new TrafficNodeData());
                center += roadNodes[i].Position / roadNodes.Count;
            }

            if (roadNodes.Count >= 3)
            {
                crossroad.AddLightContainer(lightStateContainer);
            }

            crossroad.AddNodesNonAlloc(roadNodes, true);

            for (int i = 0; i < roadNodes.Count; i++)
            {
                crossroad.GetNode(i).ConnectedExternalNode = roadNodes[i];
            }

            crossroad.Position = center;
            return GenerateAutoCrossroad(crossroad, settings);
        }

        /// <summary>
        /// (Re)builds the crossroad's lane paths from every entry lane to the exit lanes of the
        /// other nodes, and its walkway corners and crosswalks.
        /// </summary>
        public static RuntimeSegmentCustom GenerateAutoCrossroad(RuntimeSegmentCustom crossroad, GenerationSettings settings)
        {
            Warmup();
            var pathIndex = 0;

            foreach (var entry in crossroad.GetNodes())
            {
                tempPaths.Clear();
                var entryLanes = entry.GetLaneCount(false);

                foreach (var exit in crossroad.GetNodes())
                {
                    var exitLanes = exit.GetLaneCount(true);

                    if (exit == entry || exitLanes == 0)
                    {
                        continue;
                    }

                    // Nodes face out of the crossroad, so -entry.Forward is the travel direction
                    // coming in and exit.Forward the direction going out; a negative angle is
                    // taken as a left turn.
                    var turn = Vector3.SignedAngle(-entry.Forward, exit.Forward, Vector3.up);

                    for (int lane = 0; lane < entryLanes; lane++)
                    {
                        var straight = Mathf.Abs(turn) < StraightAngle;
                        var left = turn < 0;

                        // On a turn only the outermost lane on that side takes part: lane 0 for a
                        // left turn, the last lane for a right one.
                        if (!straight && (left ? lane != 0 : lane != entryLanes - 1))
                        {
                            continue;
                        }

                        // With three entry lanes and two exit lanes, straight paths connect lanes
                        // 0, 1, 2 to 0, 1, 1, a left turn connects lane 0 to 0, and a right turn
                        // connects lane 2 to 1.
                        var target = straight ? System.Math.Min(lane, exitLanes - 1) : left ? 0 : exitLanes - 1;
                        var path = Pop(PathPool) ?? new PathData();
                        path.SourceLaneIndex = lane;
                        path.ConnectedLaneIndex = target;
                        path.ConnectedNodeIndex = exit.LocalNodeIndex;
                        path.SetSpeedLimitByKmh(straight ? settings.StraightSpeedLimit : settings.TurnSpeedLimit);
                        // Only left turns are pulled by PathCornerOffset; right turns and straight
                        // paths get no offset.
                        Curve(entry.GetLanePosition(lane), -entry.Forward, exit.GetLanePosition(target, true), exit.Forward, !straight && left ? settings.PathCornerOffset : Vector3.zero, straight, path.Waypoints);
                        tempPaths.Add(path);
                    }
                }

                crossroad.AddPaths(entry, tempPaths, ref pathIndex);
            }

            AddCorners(crossroad, settings);
            return crossroad;
        }

        /// <summary>
        /// A path from the node's arriving lane laneIndex round to its departing lane; side -1
        /// turns left of the arriving direction.
        /// </summary>
        public static PathData CreateUTurnPath(TrafficNodeData node, int laneIndex, int side)
        {
            var path = Pop(PathPool) ?? new PathData();
            // The departing lane has the same index when it exists, and is otherwise the last
            // departing lane.
            var target = System.Math.Min(laneIndex, node.GetLaneCount(false) - 1);
            var from = node.GetLanePosition(laneIndex, true);
            var to = node.GetLanePosition(target, false);
            var middle = (from + to) / 2f;
            var radius = Vector3.Distance(from, to) / 2f;
            path.External = true;
            path.SourceLaneIndex = laneIndex;
            path.ConnectedLaneIndex = target;
            path.ConnectedNodeIndex = node.LocalNodeIndex;

            // A half circle around the midpoint: angle 0 gives from, pi gives to, and at pi/2 the
            // point lies radius away along -Forward times side. With lanes 4 apart, the arc bulges
            // 2 from the line between them.
            for (int i = 0; i <= TurnSegments; i++)
            {
                var angle = Mathf.PI * i / TurnSegments;
                path.Waypoints.Add(middle + (from - middle) * Mathf.Cos(angle) - node.Forward * (side * radius * Mathf.Sin(angle)));
            }

            return path;
        }

        private static void AddCorners(RuntimeSegmentCustom crossroad, GenerationSettings settings)
        {
            // A crosswalk across the road is only made at crossings of three or more roads whose
            // node asks for one; elsewhere each side gets a plain node at its crosswalk position.
            var crossing = crossroad.NodeCount >= 3;

            foreach (var node in crossroad.GetNodes())
            {
                if (!node.AddPedestrianNodes)
                {
                    continue;
                }

                // Two pedestrian nodes are taken per road, whichever branch is used.
                var right = Pop(PedestrianNodePool) ?? new PedestrianNodeData();
                var left = Pop(PedestrianNodePool) ?? new PedestrianNodeData();

                if (crossing && node.AddCrosswalk)
                {
                    node.CreateCrosswalkNonAlloc(right, left, settings.NodeWidth);
                }
                else
                {
                    node.CrosswalkNodeRight = crossroad.CreatePedestrianNodeNonAlloc(right, node.GetCrosswalkPosition(-1), settings.NodeWidth);
                    node.CrosswalkNodeLeft = crossroad.CreatePedestrianNodeNonAlloc(left, node.GetCrosswalkPosition(1), settings.NodeWidth);
                }
            }

            // Corners join the facing walkway ends of neighbouring roads around the centre: the
            // counter-clockwise side of each road to the clockwise side of the next one.
            var order = new List<TrafficNodeData>(crossroad.Nodes);
            // Only roads that received pedestrian nodes take part in the ring of corners.
            order.RemoveAll(n => n.CrosswalkNodeRight == null);
            order.Sort((a, b) => Heading(crossroad, a.Position).CompareTo(Heading(crossroad, b.Position)));

            // Neighbours wrap round, so the last road joins the first; with two roads both pairs
            // of facing sides are joined, and a single road gets no corner.
            for (int i = 0; i < order.Count && order.Count >= 2; i++)
            {
                var a = order[i];
                var b = order[(i + 1) % order.Count];
                Side(crossroad, a, true).ConnectNext(Side(crossroad, b, false));
            }
        }

        private static PedestrianNodeData Side(RuntimeSegmentCustom crossroad, TrafficNodeData node, bool counterClockwise)
        {
            var heading = Heading(crossroad, node.Position);
            var turn = Heading(crossroad, node.CrosswalkNodeRight.Position) - heading;
            // The sine of the difference handles the jump at plus or minus pi: a road at heading
            // 3.1 with its right node at -3.1 gives -6.2, whose sine is about 0.08, so the right
            // node still counts as counter-clockwise.
            var rightIsCounterClockwise = System.MathF.Sin(turn) > 0;
            return rightIsCounterClockwise == counterClockwise ? node.CrosswalkNodeRight : node.CrosswalkNodeLeft;
        }

        private static float Heading(RuntimeSegmentCustom crossroad, Vector3 position)
        {
            var direction = position - crossroad.Position;
            // Angle around the crossroad centre in the x-z plane, from -pi to pi, growing from +x
            // towards +z.
            return System.MathF.Atan2(direction.z, direction.x);
        }

        private static void AddWalkway(RuntimeSegmentCustom segment, List<Vector3> points, float width)
        {
            PedestrianNodeData previous = null;

            for (int i = 0; i < points.Count; i++)
            {
                var node = Pop(PedestrianNodePool) ?? new PedestrianNodeData();
                // The last argument is true only for the first and last node of the walkway.
                segment.CreatePedestrianNodeNonAlloc(node, points[i], width, 2f, NodeShapeType.Default, i == 0 || i == points.Count - 1);

                if (previous != null)
                {
                    node.ConnectPrevious(previous);
                }

                previous = node;
            }
        }

        /// <summary>
        /// Node 0 sits on the first point facing back along the line, node 1 on the last facing on.
        /// </summary>
        private static void PlaceEnds(RuntimeSegmentCustom segment)
        {
            var points = segment.TempPath.Waypoints;
            var n = points.Count;
            // Needs at least two points; directions are flattened so the nodes stay level.
            segment.GetNode(0).SetPositionAndRotation(points[0], Quaternion.LookRotation(Flat(points[0] - points[1])));
            segment.GetNode(1).SetPositionAndRotation(points[n - 1], Quaternion.LookRotation(Flat(points[n - 1] - points[n - 2])));
        }

        /// <summary>
        /// The polyline moved sideways so that its first point lies on start (its last point when
        /// reversed), in the direction of travel.
        /// </summary>
        private static void Offset(List<Vector3> line, Vector3 start, bool reversed, List<Vector3> result)
        {
            var n = line.Count;
            var origin = reversed ? line[n - 1] : line[0];
            var firstDirection = Flat(reversed ? line[n - 2] - line[n - 1] : line[1] - line[0]).normalized;
            // The sideways distance is measured once, at the first point, along Cross(up,
            // direction), and every point is then moved by that same amount along its own normal.
            // For a line along +z starting at the origin and a start at x 1.5, every point moves
            // 1.5 along x.
            var lateral = Vector3.Dot(start - origin, Vector3.Cross(Vector3.up, firstDirection));

            for (int k = 0; k < n; k++)
            {
                var i = reversed ? n - 1 - k : k;
                var previous = line[System.Math.Max(i - 1, 0)];
                var next = line[System.Math.Min(i + 1, n - 1)];
                // The local direction comes from the neighbours on both sides, or the single
                // neighbour at an end; reversing flips it, so the offset stays on the same side of
                // travel.
                var direction = Flat(reversed ? previous - next : next - previous).normalized;
                result.Add(line[i] + Vector3.Cross(Vector3.up, direction) * lateral);
            }
        }

        private static void Resample(List<Vector3> line, float spacing, List<Vector3> result)
        {
            var length = RoadUtils.GetLineLength(line);
            // The piece count is the length over the spacing, rounded and at least 1, with the
            // spacing held at 0.1 or more. Length 10 and spacing 3 give three pieces of 3.33, with
            // points at 0, 3.33, 6.67 and 10.
            var count = System.Math.Max(1, (int)System.Math.Round(length / System.Math.Max(spacing, 0.1f)));
            var step = length / count;
            result.Add(line[0]);
            var walked = 0f;
            var target = step;

            for (int i = 1; i < line.Count; i++)
            {
                var piece = Vector3.Distance(line[i - 1], line[i]);

                // The count check stops the inner points at count - 1, so rounding cannot add a
                // point right next to the end point added below.
                while (result.Count < count && walked + piece >= target)
                {
                    result.Add(Vector3.Lerp(line[i - 1], line[i], (target - walked) / piece));
                    target += step;
                }

                walked += piece;
            }

            result.Add(line[line.Count - 1]);
        }

        /// <summary>
        /// A straight line, or a quadratic curve through the crossing of the entry and exit
        /// directions (moved by cornerOffset in the entry frame).
        /// </summary>
        private static void Curve(Vector3 from, Vector3 fromDirection, Vector3 to, Vector3 toDirection, Vector3 cornerOffset, bool straight, List<Vector3> result)
        {
            result.Add(from);

            if (!straight)
            {
                var control = (from + to) / 2f;
                var entry = Flat(fromDirection).normalized;
                var exit = Flat(toDirection).normalized;
                // This 2D cross product of the two directions is near zero when they are parallel,
                // and the control point then stays at the midpoint.
                var denominator = entry.x * exit.z - entry.z * exit.x;

                if (Mathf.Abs(denominator) > 1e-3f)
                {
                    var offset = to - from;
                    // t is how far along the entry direction its line meets the exit line. From
                    // (0,0,0) heading +z to (5,0,5) heading +x: the denominator is -1, t is 5 and
                    // the control is (0,0,5), the corner of the turn.
                    var t = (offset.x * exit.z - offset.z * exit.x) / denominator;
                    control = from + entry * t;
                }

                // cornerOffset.x moves the control point along Cross(up, entry) and cornerOffset.z
                // along the entry direction.
                control += Vector3.Cross(Vector3.up, entry) * cornerOffset.x + entry * cornerOffset.z;

                for (int i = 1; i < TurnSegments; i++)
                {
                    var t = (float)i / TurnSegments;
                    result.Add((1 - t) * (1 - t) * from + 2 * (1 - t) * t * control + t * t * to);
                }
            }

            result.Add(to);
        }

        private static Vector3 Flat(Vector3 vector) => new Vector3(vector.x, 0, vector.z);

        /// <summary>
        /// Returns null for a missing or empty pool, which leaves the caller to make a new object.
        /// </summary>
        private static T Pop<T>(Stack<T> pool) where T : class
        {
            if (pool == null)
            {
                return null;
            }

            lock (pool)
            {
                return pool.Count > 0 ? pool.Pop() : null;
            }
        }
    }
}
