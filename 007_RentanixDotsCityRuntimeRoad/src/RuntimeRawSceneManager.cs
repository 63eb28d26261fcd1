/*
 * Builds a traffic road network from raw polylines, in six steps. Each input path becomes a
 * temporary straight segment. Crossings between paths are found with a spatial hash and inserted
 * as shared waypoints. Nearby waypoints of different paths are linked, every crossed path is cut
 * into pieces at those points, and the piece ends meeting at a point are joined by a generated
 * crossroad. Finally, short or unconnected pieces are dropped. One run uses this instance's shared
 * scratch collections, and Clear resets them at the end, so overlapping runs would write into the
 * same state. Pools built in Awake supply paths, nodes and segments and take them back. Segments
 * later removed by RuntimeRoadManagerCustom also return to the pools, deferred while a run holds
 * _generating.
 */
using Rentanix.CityEditor.Road;
using Rentanix.CityEditor.Utils;
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Road.Custom;
using Rentanix.Extensions;
using Rentanix.Gameplay.Config.Road;

using System.Collections;
using System.Collections.Generic;
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Unity.Mathematics;
using Unity.Collections;

using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad
{
    using RoadUtils = Rentanix.CityEditor.Road.RoadUtils;

    /// <summary>
    /// A low execution order makes Unity run this Awake before scripts with default order, so
    /// Instance and the pools handed to RuntimeGenerationUtils exist before those scripts start.
    /// </summary>
    [DefaultExecutionOrder(-9000)]
    public class RuntimeRawSceneManager : MonoBehaviour
    {
        /// <summary>
        /// Lanes per road; together with laneWidth it also sets the short-piece merge distance in
        /// step 4 (laneCount * laneWidth * 2.1).
        /// </summary>
        [Range(1f, 4)]
        [SerializeField] private int laneCount = 1;
        [Range(0.1f, 10)]
        [SerializeField] private float laneWidth = 4;

        [Header("Pedestrian Road Settings")]
        [SerializeField] private bool addPedestrianNodes = true;
        /// <summary>
        /// Used as the crosswalk width of straight segments and as the node width in both crossroad
        /// generation settings.
        /// </summary>
        [Range(0.1f, 10)]
        [ShowIf(nameof(addPedestrianNodes))]
        [SerializeField] private float lineWidth = 1f;
        [ShowIf(nameof(addPedestrianNodes))]
        [SerializeField] private Vector3 crosswalkOffset = new Vector3(1f, 0f, 0f);
        [Range(0.1f, 50)]
        [ShowIf(nameof(addPedestrianNodes))]
        [SerializeField] private float straightNodeSpacing = 10f;
        [Range(0.1f, 20)]
        [ShowIf(nameof(addPedestrianNodes))]
        [SerializeField] private float intersectionNodeSpacing = 5f;

        [Header("Strip Waypoint Settings")]
        [Tooltip("Strip out any unnecessary nodes if they are on the same line as each other")]
        [SerializeField] private bool stripPoints = true;

        /// <summary>
        /// Passed with stripDistance to RoadUtils.StripPoints in step 1, along with the fixed
        /// arguments 2 and 0.25.
        /// </summary>
        [Tooltip("Minimum distance between cutout nodes")]
        [ShowIf(nameof(stripPoints))]
        [Range(0f, 15f)]
        [SerializeField] private float stripAngle = 3f;

        [ShowIf(nameof(stripPoints))]
        [Range(0f, 100f)]
        [SerializeField] private float stripDistance = 20f;

        [Header("Intersection Points Settings")]
        [Tooltip("Find all intersection points between all lines")]
        [SerializeField] private bool findIntersectionPoints = true;

        /// <summary>
        /// Sampling step along each path in step 2 and also the cell size of its spatial hash.
        /// Detection samples at half this step.
        /// </summary>
        [Tooltip("Attempt to find intersections with another line through a specified interval")]
        [ShowIf(nameof(findIntersectionPoints))]
        [Range(0.1f, 20)]
        [SerializeField] private float findIntersectionInterval = 7f;

        /// <summary>
        /// Squared into intersectionPointDistanceSq at the start of each run. It decides both which
        /// waypoints of different paths are linked in step 3 and whether a computed crossing is far
        /// enough from segment ends to be inserted.
        /// </summary>
        [Tooltip("If the intersecting points are closer than the specified value, they will be merged into a single point")]
        [ShowIf(nameof(findIntersectionPoints))]
        [Range(0.1f, 10)]
        [SerializeField] private float intersectionPointMergeDistance = 5f;

        /// <summary>
        /// Only the first and last segment of a path are stretched outward by this amount before
        /// the crossing test. Through Mathf.Max it also widens the step 3 hash cell.
        /// </summary>
        [Tooltip("If the line is not perfectly intersected with another line, lengthen the line with a certain value")]
        [Range(0f, 20f)]
        [SerializeField] private float lengthenLine = 1f;

        [Header("Straight Road Settings")]
        [Tooltip("Check the overlap of straight paths between each other")]
        [SerializeField] private bool checkOverlap = true;

        /// <summary>
        /// Scales the summed route widths in the step 5 overlap cut, so values above 1 push
        /// overlapping ends further back than bare contact would.
        /// </summary>
        [Tooltip("Offset rate at which the edges of the straight, overlapping paths will be offset")]
        [ShowIf(nameof(checkOverlap))]
        [Range(1f, 3f)]
        [SerializeField] private float overlapRate = 1.4f;

        /// <summary>
        /// A piece shorter than this is removed in step 6 only when both of its ends are linked to
        /// crossroads, whose nodes are then moved together.
        /// </summary>
        [Tooltip("If the path is shorter than the specified value and connected to intersections, it will be removed and the nearest intersections will be merged")]
        [Range(0.1f, 20)]
        [SerializeField] private float minPathLength = 6f;

        /// <summary>
        /// Selects the handling in SetDeadEnd(TrafficNodeData) for straight segment ends with no
        /// crossroad link.
        /// </summary>
        [SerializeField] private DeadEndType deadEndType = DeadEndType.DestroyVehicle;

        [Tooltip("Speed limit for straight roads")]
        [Range(0f, 120f)]
        [SerializeField] private float straightRoadSpeedLimit = 60f;

        [Header("Intersection Settings")]
        [Tooltip("Additional offset for traffic nodes at the intersection relative to the center of the intersection")]
        [Range(-10, 20)]
        [SerializeField] private float intersectionOffset = 1f;

        [Tooltip("Speed limit for straight roads at intersections")]
        [Range(0f, 120f)]
        [SerializeField] private float straightSpeedLimit = 60f;

        [Tooltip("Speed limit for turns at intersections")]
        [Range(0f, 90f)]
        [SerializeField] private float turnSpeedLimit = 30f;

        /// <summary>
        /// Only intersectionGenerationSettings receives this, so two-node joints do not use it.
        /// </summary>
        [Tooltip("The relative offset for the node of the Bezier curve is used for curved left paths at intersections")]
        [SerializeField] private Vector3 pathCornerOffset = new Vector3(1f, 0f, 1f);

        [Header("Other Settings")]
        [SerializeField] private int objectPoolSize = 16384;
        [SerializeField] private int segmentPoolSize = 2048;

        [HeaderAttribute("Road Settings")]
        [SerializeField] private SharedLightStateContainer lightStateContainer;
        /// <summary>
        /// When set, input paths with no crossings and split pieces whose ends both lack a
        /// crossroad are discarded instead of becoming dead-end roads.
        /// </summary>
        [SerializeField] private bool destroyNotConnectedRoute;

        /// <summary>
        /// Assigned in Awake; if several instances wake, the last one assigned is kept.
        /// </summary>
        public static RuntimeRawSceneManager Instance;

        /// <summary>
        /// ID spacing. Input path i gets 100 * (i + 1), and each later piece or crossroad adds 100
        /// to the running counter. With three inputs (100, 200, 300) the first piece is 400. IDs
        /// are the keys of splineBinding and of the hash entries.
        /// </summary>
        private const int IdStep = 100;

        /// <summary>
        /// Written by the background task in CreateRoadsAsyncTask and read by the coroutine only
        /// after complete is set.
        /// </summary>
        private List<RuntimeSegmentCustom> resultSegments;
        private bool complete;

        /// <summary>
        /// Links between knot IDs that must end up in one crossroad, kept as intrusive lists. The
        /// head dictionary maps a source knot to its newest entry, each entry's Next points to the
        /// previous one, and -1 ends the chain. The Inv pair stores the same links in the reverse
        /// direction.
        /// </summary>
        private readonly Dictionary<long, int> _closePointsHeads = new(512);
        private readonly List<ClosePointEntry> _closePointsEntries = new(1024);
        private readonly Dictionary<long, int> _closePointsInvHeads = new(512);
        private readonly List<ClosePointEntry> _closePointsInvEntries = new(1024);

        /// <summary>
        /// Cached square of intersectionPointMergeDistance, refreshed at the start of every run.
        /// </summary>
        private float intersectionPointDistanceSq;

        /// <summary>
        /// Bucket heads of the spatial hash: each slot holds the index of the newest entry in
        /// _hashEntries or -1 when empty. The 8192 slots are shared by all cells, so unrelated
        /// cells can fall into one bucket.
        /// </summary>
        private int[] _hashHeads = new int[8192];
        private readonly List<PathHashEntry> _hashEntries = new(16384);
        /// <summary>
        /// Clears the sign bit of a cell hash, so the following modulo always gives a non-negative
        /// bucket index.
        /// </summary>
        private const int BucketHash = 0x7FFFFFFF;

        /// <summary>
        /// Map each piece endpoint knot to the list of piece IDs ending there (same intrusive
        /// layout as the close-point lists) and to the position stored when the knot was first
        /// registered. _processedPairs holds the mixed keys of waypoint pairs already compared.
        /// </summary>
        private readonly Dictionary<long, int> _interHeads = new(1024);
        private readonly List<IntersectionSplineEntry> _interEntries = new(4096);
        private readonly Dictionary<long, Vector3> _interPositions = new(1024);
        private readonly HashSet<ulong> _processedPairs = new(8192);

        /// <summary>
        /// The lock guards _generating and _pendingRemoved, which are touched both by the
        /// generation thread and by the removal callback.
        /// </summary>
        private readonly object _removeLock = new object();
        private bool _generating;
        private readonly List<RuntimeSegmentCustom> _pendingRemoved = new(256);

        /// <summary>
        /// Filled by GetHashMapPosition9Cells for one waypoint in step 3 and emptied after that
        /// waypoint.
        /// </summary>
        private List<int> neighborCells = new(9);

        /// <summary>
        /// Pools created in Awake. innerPathPool feeds the temporary paths of a run; the other four
        /// are also handed to RuntimeGenerationUtils and refilled by ClearSegment.
        /// </summary>
        private Stack<PathData> pathPool;
        private Stack<PathData> innerPathPool;
        private Stack<PedestrianNodeData> pedestrianNodePool;
        private Stack<TrafficNodeData> trafficNodePool;
        private Stack<RuntimeSegmentCustom> segmentPool;

        /// <summary>
        /// CrossroadID to segment, holding both the input splines from step 1 and the pieces from
        /// step 4.
        /// </summary>
        private Dictionary<int, RuntimeSegmentCustom> splineBinding = new Dictionary<int, RuntimeSegmentCustom>(1024);
        /// <summary>
        /// Knot IDs where a path must be split: waypoints found within merge distance of another
        /// path's waypoint in step 3.
        /// </summary>
        private HashSet<long> intersectionLocalKnots = new(1024);
        /// <summary>
        /// IDs of input splines that had at least one close point in step 3; only these are split
        /// in step 4.
        /// </summary>
        private HashSet<int> _intersectedSplineIds = new(1024);

        /// <summary>
        /// Start knots of pieces spanning more than two waypoint steps; at these points step 5 may
        /// take both nodes of a very short piece.
        /// </summary>
        private HashSet<long> selfPoints = new HashSet<long>();

        /// <summary>
        /// Pieces created in step 4, checked for removal or finished as straight roads in step 6.
        /// </summary>
        private List<RuntimeSegmentCustom> intersectedStraightRoads = new List<RuntimeSegmentCustom>(1024);

        /// <summary>
        /// Intersection knots already absorbed into another point's crossroad through a close-point
        /// link, so step 5 does not build a second crossroad there.
        /// </summary>
        private HashSet<long> skipPoints = new HashSet<long>(1024);

        /// <summary>
        /// Nodes gathered for the crossroad currently being built in step 5.
        /// </summary>
        private List<TrafficNodeData> tempNodes = new List<TrafficNodeData>(8);
        /// <summary>
        /// Every PathData taken from innerPathPool during a run; Clear empties them and pushes them
        /// back.
        /// </summary>
        private List<PathData> tempPaths;

        /// <summary>
        /// Extra cut length per node found in the step 5 overlap check, applied after all nodes of
        /// a crossroad are measured.
        /// </summary>
        private Dictionary<TrafficNodeData, float> nodeOverlaps = new Dictionary<TrafficNodeData, float>(8);

        // Prepared paths for processing
        private List<RuntimeSegmentCustom> splines = new List<RuntimeSegmentCustom>(1024);

        /// <summary>
        /// Static, so every instance shares it; it collects segments of a run that are not returned
        /// as results and go back to the pool in Clear.
        /// </summary>
        private static List<RuntimeSegmentCustom> _tempSplines = new(1024);
        
        /// <summary>
        /// Behaviour for straight segment ends without a crossroad; Default leaves the node
        /// unchanged.
        /// </summary>
        enum DeadEndType
        {
            Default,
            DestroyVehicle,
            UTurn
        }

        /// <summary>
        /// Callback for RoadUtils.IterateAlongRoad in step 2.1: registers each sampled position of
        /// a spline in the spatial hash.
        /// </summary>
        private struct IntersectionSearchProcessor : RoadUtils.IRoadProcessor
        {
            public RuntimeRawSceneManager Manager;
            public RuntimeSegmentCustom Spline;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Process(Vector3 position, int waypointIndex)
            {
                Manager.FindIntersectionsAtPoint(Spline, waypointIndex, position);
            }
        }

        /// <summary>
        /// Callback for RoadUtils.IterateAlongRoad in step 2.2: tests each sampled position against
        /// the hash bucket of its cell for crossings.
        /// </summary>
        private struct IntersectionLookupProcessor : RoadUtils.IRoadProcessor
        {
            public RuntimeRawSceneManager Manager;
            public RuntimeSegmentCustom Spline;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public void Process(Vector3 position, int waypointIndex)
            {
                Manager.DetectIntersections(Spline, waypointIndex, position);
            }
        }
        
        /// <summary>
        /// One link in a close-point list: the knot it points to and the index of the next entry
        /// for the same source, or -1.
        /// </summary>
        private struct ClosePointEntry
        {
            public long TargetKnotId;
            public int Next;
        }
        
        /// <summary>
        /// One link in an intersection list: the ID of a piece ending at the point and the index of
        /// the next entry, or -1.
        /// </summary>
        private struct IntersectionSplineEntry
        {
            public int SplineIdx;
            public int Next;
        }

        /// <summary>
        /// Spatial hash payload: the owning spline's CrossroadID, its position, and the waypoint or
        /// sample index reported for it.
        /// </summary>
        private struct PathHashData
        {
            public float3 Position;
            public int Index;
            public int Id;
        }

        /// <summary>
        /// Hash entry chained through Next to the previous entry of the same bucket, -1 at the end.
        /// </summary>
        private struct PathHashEntry
        {
            public PathHashData Data;
            public int Next;
        }

        private void Awake()
        {
            // Warmup is called before any generation work, and the pools are filled up front so a
            // run only pops and pushes.
            Instance = this;
            RuntimeGenerationUtils.Warmup();

            // The pools are built only when this is positive; otherwise every pool field stays
            // null and the code falls back to new objects where it checks for null.
            if (objectPoolSize > 0)
            {
                tempPaths = new List<PathData>(capacity: objectPoolSize);
                pathPool = new Stack<PathData>(capacity: objectPoolSize);
                innerPathPool = new Stack<PathData>(capacity: objectPoolSize);
                pedestrianNodePool = new Stack<PedestrianNodeData>(capacity: objectPoolSize);
                trafficNodePool = new Stack<TrafficNodeData>(capacity: objectPoolSize);
                segmentPool = new Stack<RuntimeSegmentCustom>(capacity: segmentPoolSize);

                for (int i = 0; i < objectPoolSize; i++)
                {
                    pathPool.Push(new PathData());
                }

                for (int i = 0; i < objectPoolSize; i++)
                {
                    // Inner paths get room for 64 waypoints up front, since their waypoint lists
                    // are filled from raw input and cleared back into the pool each run.
                    innerPathPool.Push(new PathData()
                    {
                        Waypoints = { Capacity = 64 }
                    });
                }

                for (int i = 0; i < objectPoolSize; i++)
                {
                    pedestrianNodePool.Push(new PedestrianNodeData());
                }

                for (int i = 0; i < objectPoolSize; i++)
                {
                    trafficNodePool.Push(new TrafficNodeData());
                }

                for (int i = 0; i < segmentPoolSize; i++)
                {
                    segmentPool.Push(new RuntimeSegmentCustom());
                }

                // Only these four pools are published to RuntimeGenerationUtils; innerPathPool
                // stays private to this class.
                RuntimeGenerationUtils.PathPool = pathPool;
                RuntimeGenerationUtils.PedestrianNodePool = pedestrianNodePool;
                RuntimeGenerationUtils.TrafficNodeDataPool = trafficNodePool;
                RuntimeGenerationUtils.SegmentPool = segmentPool;
            }

            // The array starts as zeros, which would read as entry 0 in every bucket, so it must
            // be set to -1 before the first insert.
            ClearSpatialHash();

            // Only logged; generation still runs and passes the null container to
            // GenerateAutoCrossroad.
            if (lightStateContainer == null)
            {
                Debug.LogError($"RuntimeRawSceneManager. <b>LightStateContainer</b> is null. Assign any light state container.");
            }
        }

        /// <summary>
        /// Subscribes only when pools exist, because the handler calls ClearSegment, which pushes
        /// into them. RuntimeRoadManagerCustom.Instance must be set by this time.
        /// </summary>
        private void Start()
        {
            if (objectPoolSize > 0)
            {
                RuntimeRoadManagerCustom.Instance.OnRemoved += RuntimeRoadManagerCustom_OnRemoved;
            }
        }

        /// <summary>
        /// Fire-and-forget entry point. Generation runs on a thread-pool task, and a coroutine on
        /// the main thread waits for complete before adding the result in batches and then invoking
        /// onResult. Starting another call before the first finishes resets complete and shares the
        /// same scratch state.
        /// </summary>
        public void CreateRoadsAsyncTask(List<RoadSceneUtils.RawPathData> paths, Action<List<RuntimeSegmentCustom>> onResult = null, int addSegmentPerIteration = 20)
        {
            complete = false;

            _ = Task.Run(() =>
            {
                try
                {
                    resultSegments = CreateRoadsInternal(paths);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Clear();
                    resultSegments = new List<RuntimeSegmentCustom>();
                }
                finally
                {
                    // Set in finally, so the waiting coroutine is released on both success and
                    // failure.
                    complete = true;
                }
            });

            StartCoroutine(WaitForSegmentDataGeneration(onResult, addSegmentPerIteration));
        }

        /// <summary>
        /// Awaitable variant: generation runs on the thread pool, then segments are added in
        /// batches by RuntimeRoadManagerCustom. An exception from generation reaches the caller
        /// through the await.
        /// </summary>
        public async Task<List<RuntimeSegmentCustom>> CreateRoadsAsync(List<RoadSceneUtils.RawPathData> paths, int addSegmentPerIteration = 20)
        {
            List<RuntimeSegmentCustom> resultSegments = null;

            await Task.Run(() =>
            {
                resultSegments = CreateRoadsInternal(paths);
            });

            await RuntimeRoadManagerCustom.Instance.AddSegmentsBatchedAsync(resultSegments, null, addSegmentPerIteration);

            return resultSegments;
        }

        /// <summary>
        /// Synchronous variant: generation and AddSegments both run on the calling thread and block
        /// it until done.
        /// </summary>
        public List<RuntimeSegmentCustom> CreateRoads(List<RoadSceneUtils.RawPathData> paths)
        {
            List<RuntimeSegmentCustom> resultSegments = CreateRoadsInternal(paths);

            RuntimeRoadManagerCustom.Instance.AddSegments(resultSegments);
            return resultSegments;
        }

        /// <summary>
        /// WaitWhile checks complete once per frame, so the batched add always starts on the main
        /// thread a frame or more after the task ends.
        /// </summary>
        private IEnumerator WaitForSegmentDataGeneration(Action<List<RuntimeSegmentCustom>> onResult = null, int addSegmentPerIteration = 20)
        {
            yield return new WaitWhile(() => !complete);
            RuntimeRoadManagerCustom.Instance.AddSegmentsBatched(resultSegments, onResult, addSegmentPerIteration);
        }

        /// <summary>
        /// Runs steps 1 to 6 on the caller's thread and returns the segments to add. These are
        /// untouched straight roads, the surviving pieces and the generated crossroads. All scratch
        /// state is cleared before returning.
        /// </summary>
        private List<RuntimeSegmentCustom> CreateRoadsInternal(List<RoadSceneUtils.RawPathData> paths)
        {
            List<RuntimeSegmentCustom> resultList = new List<RuntimeSegmentCustom>(paths.Count * 2);
            intersectionPointDistanceSq = intersectionPointMergeDistance * intersectionPointMergeDistance;

            // While _generating is true, removals reported by RuntimeRoadManagerCustom are queued
            // instead of pushed into pools that this run is using.
            lock (_removeLock)
            {
                _generating = true;
            }

            var commonSettings = new RoadSceneUtils.BaseSettings
            {
                LaneCount = laneCount,
                LaneWidth = laneWidth,
                AddPedestrianNodes = addPedestrianNodes,
                AddCrosswalk = addPedestrianNodes,
                CrosswalkWidth = lineWidth,
                CrosswalkOffset = crosswalkOffset,
            };

            // Default per-path settings; a raw path's own StraightSegmentSettings replaces these
            // in steps 1 and 4.
            var nodeSettings = new RoadSceneUtils.NodeSettings { Settings = commonSettings };

            var straightSettings = new RoadSceneUtils.StraightSegmentSettings(commonSettings)
            {
                AddPedestrianAlongLine = true,
                PedestrianNodeSpacing = straightNodeSpacing,
            };

            // Used for crossroads with more than two nodes; singleGenerationSettings covers
            // two-node joints and uses straight node spacing with no corner offset.
            var intersectionGenerationSettings = new RuntimeGenerationUtils.GenerationSettings
            {
                StraightSpeedLimit = straightSpeedLimit,
                TurnSpeedLimit = turnSpeedLimit,
                NodeSpacing = intersectionNodeSpacing,
                NodeWidth = lineWidth,
                PathCornerOffset = pathCornerOffset,
            };

            var singleGenerationSettings = new RuntimeGenerationUtils.GenerationSettings
            {
                StraightSpeedLimit = straightSpeedLimit,
                TurnSpeedLimit = turnSpeedLimit,
                NodeSpacing = straightNodeSpacing,
                NodeWidth = lineWidth
            };

            // Step 1: Generate splines from paths
            int currentCrossroadID = 0;

            // Step 1: copy each raw path into a temporary path, optionally strip redundant
            // waypoints, and wrap it as a temporary straight segment with a unique ID.
            for (int i = 0; i < paths.Count; i++)
            {
                List<Vector3> waypoints = paths[i].Waypoints;

                PathData path;

                if (innerPathPool != null)
                {
                    path = innerPathPool.Pop();
                    tempPaths.Add(path);
                }
                else
                {
                    path = new PathData();
                }

                path.SpeedLimit = paths[i].SpeedLimit;

                // A zero speed limit on the raw path is read as unset and replaced by
                // straightRoadSpeedLimit in km/h.
                if (path.SpeedLimit == 0)
                {
                    path.SetSpeedLimitByKmh(straightRoadSpeedLimit);
                }

                for (int j = 0; j < waypoints.Count; j++)
                {
                    path.Waypoints.Add(waypoints[j]);
                }

                if (stripPoints)
                {
                    RoadUtils.StripPoints(path.Waypoints, stripAngle, stripDistance, 2, .25f);
                }

                var settings = nodeSettings.Settings;

                if (paths[i].StraightSegmentSettings != null)
                {
                    settings = paths[i].StraightSegmentSettings;
                }

                var line = RuntimeGenerationUtils.GetTempStraight(path, settings);

                currentCrossroadID = IdStep * (i + 1);
                line.CrossroadID = currentCrossroadID;

                splines.Add(line);
                // Dictionary.Add throws on a duplicate key, so splineBinding must be empty from
                // the previous run's Clear.
                splineBinding.Add(line.CrossroadID, line);
            }

            // Step 2: Find intersections
            if (findIntersectionPoints)
            {
                // Step 2.1: Insert points along the intersecting line
                for (int i = 0; i < splines.Count; i++)
                {
                    var spline = splines[i];
                    var path = spline.TempPath;

                    // Every spline's samples must be registered before any detection in step 2.2,
                    // so each path can find crossings with paths later in the list.
                    ProcessSplineIntersections(spline, path);
                }

                // Step 2.2: Detect intersections between splines
                for (int i = 0; i < splines.Count; i++)
                {
                    var spline = splines[i];
                    var path = spline.TempPath;

                    // Sampling at half the registration step (7 becomes 3.5) probes each stretch
                    // of road more densely than it was registered.
                    CalculatePathIntersections(spline, path, 0.5f);
                }
            }

            // Step 3: Merge intersection nodes
            ClearSpatialHash();

            // Cell size for step 3. With merge distance 5 and lengthenLine 1 it is 5 + max(5, 1) +
            // 0.1 = 10.1.
            float lookupRadius = (intersectionPointMergeDistance + Mathf.Max(intersectionPointMergeDistance, lengthenLine)) + 0.1f;

            // Step 2 used the same set, so it is emptied or pairs already tested for crossings
            // would be skipped here.
            _processedPairs.Clear();

            // 1. Register all points of the paths in the spatial hash-table.
            for (int i = 0; i < splines.Count; i++)
            {
                var spline = splines[i];
                var path = spline.TempPath;

                for (int wpIdx = 0; wpIdx < path.Waypoints.Count; wpIdx++)
                {
                    Vector3 point = path.Waypoints[wpIdx];
                    int cell = HashMapHelper.GetHashMapPosition(point, lookupRadius);

                    AddToSpatialHash(cell, new PathHashData
                    {
                        Id = spline.CrossroadID,
                        Position = point,
                        Index = wpIdx
                    });
                }
            }

            // 2. Iterate through the points and find close points of other paths.
            for (int i = 0; i < splines.Count; i++)
            {
                var spline = splines[i];
                var path = spline.TempPath;

                for (int wpIdx = 0; wpIdx < path.Waypoints.Count; wpIdx++)
                {
                    Vector3 currentPoint = path.Waypoints[wpIdx];

                    // Unique key per waypoint: CrossroadID in the high 32 bits, waypoint index in
                    // the low 32. Spline 200, waypoint 3 gives 200 * 2^32 + 3.
                    long currentCompositeKey = ((long)spline.CrossroadID << 32) | (uint)wpIdx;

                    HashMapHelper.GetHashMapPosition9Cells(ref neighborCells, currentPoint, lookupRadius, intersectionPointMergeDistance);

                    for (int nIdx = 0; nIdx < neighborCells.Count; nIdx++)
                    {
                        // Same masking and modulo as AddToSpatialHash, so the lookup reaches the
                        // bucket the entries were stored in.
                        int storageIndex = (neighborCells[nIdx] & BucketHash) % _hashHeads.Length;

                        // Iterate through the nodes at point of interest
                        int current = _hashHeads[storageIndex];

                        while (current != -1)
                        {
                            var otherData = _hashEntries[current].Data;

                            // Skip the same path
                            if (otherData.Id == spline.CrossroadID)
                            {
                                current = _hashEntries[current].Next;
                                continue;
                            }

                            // Take data from other path
                            var otherSpline = splineBinding[otherData.Id];
                            long otherCompositeKey = ((long)otherSpline.CrossroadID << 32) | (uint)otherData.Index;

                            // Prevent double operation. Process only once
                            if (IsPairProcessed(currentCompositeKey, otherCompositeKey))
                            {
                                current = _hashEntries[current].Next;
                                continue;
                            }

                            float3 otherPoint = otherData.Position;

                            // Compare point coordinates using the SQR magnitude for performance
                            if (math.distancesq(currentPoint, otherPoint) < intersectionPointDistanceSq)
                            {
                                // Both splines are marked as crossed, and both knots become split
                                // points for step 4.
                                RegisterIntersection(spline.CrossroadID);

                                long currentId = GetKnotId(currentPoint);
                                intersectionLocalKnots.Add(currentId);

                                if (spline != otherSpline)
                                {
                                    RegisterIntersection(otherSpline.CrossroadID);

                                    long otherPathId = GetKnotId(otherPoint);

                                    // Knots that differ (points more than 1 cm apart in x or z)
                                    // are linked in both directions so step 5 folds them into one
                                    // crossroad; equal knots already share a point.
                                    if (currentId != otherPathId)
                                    {
                                        Vector3 currentPointCopy = currentPoint;
                                        float3 otherPointCopy = otherPoint;

                                        long knotA = GetKnotId(currentPointCopy);
                                        long knotB = GetKnotId(otherPointCopy);

                                        RegisterClosePoint(knotA, knotB, _closePointsHeads, _closePointsEntries);
                                        RegisterClosePoint(knotB, knotA, _closePointsInvHeads, _closePointsInvEntries);

                                        intersectionLocalKnots.Add(otherPathId);
                                    }
                                }
                            }

                            current = _hashEntries[current].Next;
                        }
                    }

                    // Emptied so the next waypoint's neighbour cells do not mix with these.
                    neighborCells.Clear();
                }
            }

            // Short pieces whose ends are closer than this are not created. With one lane of width
            // 4 the distance is 8.4, compared squared as 70.56.
            var singleMergeDistanceMultiplier = laneCount * laneWidth * 2.1f;
            float singleMergeDistanceSq = singleMergeDistanceMultiplier * singleMergeDistanceMultiplier;

            // Step 4: Generate single routes
            for (int i = 0; i < splines.Count; i++)
            {
                var spline = splines[i];

                if (!_intersectedSplineIds.Contains(spline.CrossroadID))
                {
                    if (!destroyNotConnectedRoute)
                    {
                        RuntimeGenerationUtils.GenerateStraightSegmentFromTempPath(spline, straightSettings);
                        SetDeadEnd(spline);
                        resultList.Add(spline);
                    }
                    else if (segmentPool != null)
                    {
                        _tempSplines.Add(spline);
                    }

                    continue;
                }

                // A crossed input spline is replaced by its pieces, so it is always queued for
                // return to the pool.
                if (segmentPool != null)
                {
                    _tempSplines.Add(spline);
                }

                // Walks the waypoints and closes a piece whenever its end is a split knot. For A,
                // B, C, D with only C split, B is skipped, [A, B, C] is built and the next piece
                // starts at C. [C, D] then closes at the last waypoint because its start C is a
                // split knot.
                int startIndex = 0;
                int checkIndex = 1;
                var waypoints = spline.TempPath.Waypoints;
                bool forceCreate = false;

                while (checkIndex < waypoints.Count)
                {
                    var start = waypoints[startIndex];
                    var end = waypoints[checkIndex];

                    // Taken before the increment, so it tests whether end is the final waypoint.
                    bool isLastIndex = checkIndex == waypoints.Count - 1;
                    checkIndex++;

                    long endId = GetKnotId(end);

                    // At the last waypoint, or right after a skipped short piece, a piece is
                    // closed if either end is a split knot; otherwise only a split knot at the end
                    // closes it.
                    if (forceCreate | isLastIndex)
                    {
                        forceCreate = false;
                        long startId = GetKnotId(start);

                        if (!intersectionLocalKnots.Contains(endId) && !intersectionLocalKnots.Contains(startId))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (!intersectionLocalKnots.Contains(endId))
                        {
                            continue;
                        }
                    }

                    var startPoint = start;
                    var endPoint = end;

                    long startPointId = GetKnotId(startPoint);
                    long endPointId = GetKnotId(endPoint);

                    // checkIndex - 1 is the end index, so this holds when the piece spans at most
                    // two steps (three waypoints).
                    if (checkIndex - 1 - startIndex <= 2)
                    {
                        // A short piece whose ends are closer than the merge distance becomes a
                        // link between its two knots instead of a road, so both ends fold into one
                        // crossroad. forceCreate makes the next step close a piece from here.
                        if (Vector3.SqrMagnitude(startPoint - endPoint) < singleMergeDistanceSq)
                        {
                            RegisterClosePoint(startPointId, endPointId, _closePointsHeads, _closePointsEntries);
                            RegisterClosePoint(endPointId, startPointId, _closePointsInvHeads, _closePointsInvEntries);
                            startIndex = checkIndex - 1;
                            forceCreate = true;
                            continue;
                        }
                    }
                    else
                    {
                        // Starts of longer pieces are recorded for the node-selection rule in step
                        // 5.
                        selfPoints.Add(startPointId);
                    }

                    PathData path;

                    if (innerPathPool != null)
                    {
                        path = innerPathPool.Pop();
                        tempPaths.Add(path);
                    }
                    else
                    {
                        path = new PathData();
                    }

                    path.SpeedLimit = paths[i].SpeedLimit;

                    if (path.SpeedLimit == 0)
                    {
                        path.SetSpeedLimitByKmh(straightRoadSpeedLimit);
                    }

                    // Copies waypoints startIndex through checkIndex - 1 inclusive, so consecutive
                    // pieces share their boundary waypoint.
                    for (int wpIdx = startIndex; wpIdx < checkIndex; wpIdx++)
                    {
                        path.Waypoints.Add(spline.TempPath.Waypoints[wpIdx]);
                    }

                    var settings = nodeSettings.Settings;

                    if (paths[i].StraightSegmentSettings != null)
                    {
                        settings = paths[i].StraightSegmentSettings;
                    }

                    RuntimeSegmentCustom newSpline = RuntimeGenerationUtils.GetTempStraight(path, settings);

                    currentCrossroadID += IdStep;
                    newSpline.CrossroadID = currentCrossroadID;

                    // Both end knots record this piece, which is how step 5 finds every piece
                    // meeting at a point.
                    RegisterSplineAtPoint(startPointId, startPoint, newSpline.CrossroadID);
                    RegisterSplineAtPoint(endPointId, endPoint, newSpline.CrossroadID);

                    resultList.Add(newSpline);
                    intersectedStraightRoads.Add(newSpline);
                    splineBinding[newSpline.CrossroadID] = newSpline;

                    // The next piece starts at this piece's end waypoint.
                    startIndex = checkIndex - 1;
                }
            }

            // Step 5: Generate complex routes
            foreach (var head in _interHeads)
            {
                var mergedIdLong = head.Key;

                if (!skipPoints.Contains(mergedIdLong))
                {
                    tempNodes.Clear();

                    Vector3 pointCoordinates = _interPositions[mergedIdLong];
                    int entryIndex = head.Value;

                    while (entryIndex != -1)
                    {
                        var entry = _interEntries[entryIndex];

                        if (splineBinding.TryGetValue(entry.SplineIdx, out var spline))
                        {
                            // Usually the node nearest the point is taken. At a point in
                            // selfPoints, a piece whose two nodes lie within 1 unit contributes
                            // both, since either could be the nearest.
                            if (!selfPoints.Contains(mergedIdLong))
                            {
                                var closestNode = spline.GetClosestNode(pointCoordinates);
                                tempNodes.TryToAdd(closestNode);
                            }
                            else
                            {
                                var node1 = spline.GetNode(0);
                                var node2 = spline.GetNode(1);

                                if (math.distancesq(node1.Position, node2.Position) < 1)
                                {
                                    tempNodes.TryToAdd(node1);
                                    tempNodes.TryToAdd(node2);
                                }
                                else
                                {
                                    var closestNode = spline.GetClosestNode(pointCoordinates);
                                    tempNodes.TryToAdd(closestNode);
                                }
                            }
                        }

                        entryIndex = entry.Next;
                    }

                    // Find links
                    if (_closePointsHeads.TryGetValue(mergedIdLong, out int closeEntryIndex))
                    {
                        while (closeEntryIndex != -1)
                        {
                            var closeEntry = _closePointsEntries[closeEntryIndex];
                            ProcessMergedPoint(closeEntry.TargetKnotId, skipPoints, tempNodes, splineBinding);

                            closeEntryIndex = closeEntry.Next;
                        }
                    }


                    if (_closePointsInvHeads.TryGetValue(mergedIdLong, out int closeEntryIndexInv))
                    {
                        while (closeEntryIndexInv != -1)
                        {
                            var closeEntry = _closePointsInvEntries[closeEntryIndexInv];
                            ProcessMergedPoint(closeEntry.TargetKnotId, skipPoints, tempNodes, splineBinding);

                            closeEntryIndexInv = closeEntry.Next;
                        }
                    }

                    // A single node means a dead end, not a junction, so no crossroad is built.
                    if (tempNodes.Count > 1)
                    {
                        for (int i = 0; i < tempNodes.Count; i++)
                        {
                            var node = tempNodes[i];
                            // Each meeting segment is pulled back from the point by its route
                            // width plus intersectionOffset, leaving room for the crossroad.
                            RuntimeGenerationUtils.CutSegment(node.Owner, node, node.CalculatedRouteWidth + intersectionOffset);
                        }

                        if (checkOverlap && tempNodes.Count >= 2)
                        {
                            for (int i = 0; i < tempNodes.Count; i++)
                            {
                                var point = tempNodes[i];
                                TrafficNodeData connectedPoint = null;
                                float minDistance = float.MaxValue;

                                // Finds each node's nearest other node; at least one exists
                                // because the count is above one.
                                for (int j = 0; j < tempNodes.Count; j++)
                                {
                                    if (i == j)
                                        continue;

                                    float distance = Vector3.SqrMagnitude(point.Position - tempNodes[j].Position);

                                    if (distance < minDistance)
                                    {
                                        minDistance = distance;
                                        connectedPoint = tempNodes[j];
                                    }
                                }

                                float angle = Vector3.Angle(point.Forward, connectedPoint.Forward);

                                // Only pairs meeting at under 110 degrees are tested. The angle is
                                // clamped to at least 10 so the tangent below never nears zero.
                                if (angle < 110f)
                                {
                                    angle = Mathf.Clamp(angle, 10f, 110f);

                                    float distance = Vector3.Distance(point.Position, connectedPoint.Position);
                                    float sumRouteDistance = point.CalculatedRouteWidth + connectedPoint.CalculatedRouteWidth;

                                    // Extra cut so the ends no longer overlap. With widths 4 and
                                    // 4, distance 4, overlapRate 1.4 and angle 90 degrees:
                                    // halfDistance 2, halfRouteDistance 5.6, tan 45 = 1, so h =
                                    // 5.6 - 2 = 3.6.
                                    if (distance < sumRouteDistance)
                                    {
                                        float halfDistance = distance / 2f;

                                        float halfRouteDistance = sumRouteDistance * overlapRate / 2f;

                                        float hAngle1 = halfDistance / Mathf.Tan(Mathf.Deg2Rad * (angle / 2));
                                        float hAngle2 = halfRouteDistance / Mathf.Tan(Mathf.Deg2Rad * (angle / 2));
                                        float h = hAngle2 - hAngle1;

                                        nodeOverlaps.Add(point, h);
                                    }
                                }
                            }

                            foreach (var overlap in nodeOverlaps)
                            {
                                // Extra cuts are applied after every node is measured, so the
                                // first cuts do not change the distances used for later nodes.
                                RuntimeGenerationUtils.CutSegment(overlap.Key.Owner, overlap.Key, overlap.Value);
                            }

                            nodeOverlaps.Clear();
                        }

                        // More than two nodes get the intersection settings; exactly two form a
                        // simple joint with the straight-road spacing.
                        var generationSettings = tempNodes.Count > 2 ? intersectionGenerationSettings : singleGenerationSettings;
                        var joinTraffic = RuntimeGenerationUtils.GenerateAutoCrossroad(tempNodes, lightStateContainer, generationSettings);

                        currentCrossroadID += IdStep;
                        joinTraffic.CrossroadID = currentCrossroadID;

                        // Each gathered node is linked to the crossroad node at the same index.
                        // Step 6 and SetDeadEnd rely on these links.
                        for (int i = 0; i < tempNodes.Count; i++)
                        {
                            tempNodes[i].ConnectedExternalNode = joinTraffic.GetNode(i);
                        }

                        resultList.Add(joinTraffic);
                    }
                }
            }

            // Step 6: Resolve conflicting lines
            for (int i = 0; i < intersectedStraightRoads.Count; i++)
            {
                var spline = intersectedStraightRoads[i];
                float splineLength = RoadUtils.GetLineLength(spline.TempPath.Waypoints);

                bool deleted = false;

                // The merge needs both ends linked; a short piece with a free end is kept.
                if (splineLength < minPathLength)
                {
                    var node1Connected = spline.GetNode(0).ConnectedExternalNode;
                    var node2Connected = spline.GetNode(1).ConnectedExternalNode;

                    if (node1Connected != null && node2Connected != null)
                    {
                        deleted = true;

                        // Both crossroad nodes move to the piece's midpoint so the two crossroads
                        // meet where the piece was.
                        node1Connected.Position = (spline.GetNode(0).Position + spline.GetNode(1).Position) / 2f;
                        node2Connected.Position = node1Connected.Position;

                        // Settings are chosen from the node counts before the crossroads'
                        // internals are cleared and regenerated.
                        var settings1 = node1Connected.Owner.NodeCount > 2 ? intersectionGenerationSettings : singleGenerationSettings;
                        var settings2 = node2Connected.Owner.NodeCount > 2 ? intersectionGenerationSettings : singleGenerationSettings;

                        // Only paths and pedestrian nodes are released; the crossroad segments and
                        // their nodes stay in use and are regenerated in place.
                        ClearSegment(node1Connected.Owner, true);
                        ClearSegment(node2Connected.Owner, true);

                        RuntimeGenerationUtils.GenerateAutoCrossroad(node1Connected.Owner, settings1);
                        RuntimeGenerationUtils.GenerateAutoCrossroad(node2Connected.Owner, settings2);
                    }
                }

                if (!deleted)
                {
                    if (destroyNotConnectedRoute)
                    {
                        if (spline.GetNode(0).ConnectedExternalNode == null && spline.GetNode(1).ConnectedExternalNode == null)
                        {
                            deleted = true;
                        }
                    }

                    if (!deleted)
                    {
                        // Builds the final lanes from the temporary path, then resolves ends that
                        // have no crossroad link.
                        RuntimeGenerationUtils.GenerateStraightSegmentFromTempPath(spline, straightSettings);
                        SetDeadEnd(spline);
                    }
                }

                if (deleted)
                {
                    ClearSegment(spline);
                    // RemoveSwapBack moves the last result into the removed slot, so result order
                    // is not preserved.
                    resultList.RemoveSwapBack(spline);
                }
            }

            // Returns pooled scratch objects and handles removals queued during this run before
            // the result is handed back.
            Clear();

            return resultList;
        }

        /// <summary>
        /// Resets all per-run state and returns temporary objects to their pools. It then processes
        /// removals deferred during the run and releases _generating. Called at the end of every
        /// run and after a failed async task.
        /// </summary>
        void Clear()
        {
            splineBinding.Clear();
            intersectionLocalKnots.Clear();
            _intersectedSplineIds.Clear();
            selfPoints.Clear();

            _closePointsHeads.Clear();
            _closePointsEntries.Clear();
            _closePointsInvHeads.Clear();
            _closePointsInvEntries.Clear();

            intersectedStraightRoads.Clear();
            skipPoints.Clear();
            tempNodes.Clear();

            _interHeads.Clear();
            _interEntries.Clear();
            _interPositions.Clear();
            _processedPairs.Clear();

            splines.Clear();

            // Segments queued in _tempSplines go back to the segment pool only when pooling is on;
            // the list is emptied either way.
            if (segmentPool != null)
            {
                for (int i = 0; i < _tempSplines.Count; i++)
                {
                    ClearSegment(_tempSplines[i]);
                }
            }

            _tempSplines.Clear();

            // tempPaths is null when pooling is off, and then no inner paths were taken.
            if (tempPaths != null)
            {
                for (int i = 0; i < tempPaths.Count; i++)
                {
                    tempPaths[i].Clear();
                    innerPathPool.Push(tempPaths[i]);
                }

                tempPaths.Clear();
            }

            ClearSpatialHash();

            // Deferred removals are handled under the lock together with clearing _generating, so
            // a removal arriving between the two is not lost.
            lock (_removeLock)
            {
                for (int i = 0; i < _pendingRemoved.Count; i++)
                {
                    ClearSegment(_pendingRemoved[i]);
                }

                _pendingRemoved.Clear();
                _generating = false;
            }
        }

        private void ClearSpatialHash()
        {
            // -1 marks an empty bucket and is what every chain walk stops on.
            Array.Fill(_hashHeads, -1);
            _hashEntries.Clear();
        }

        /// <summary>
        /// Registers the point along the line in the spatial hash to detect intersections.
        /// </summary>
        /// <param name="waypointIndex">Waypoint index of the spline path</param>
        /// <param name="position">Waypoint point</param>
        private void FindIntersectionsAtPoint(RuntimeSegmentCustom spline, int waypointIndex, Vector3 position)
        {
            // The flattened position picks the cell, so points at different heights but the same x
            // and z share a bucket.
            int gridHash = HashMapHelper.GetHashMapPosition(position.Flat(), findIntersectionInterval);

            AddToSpatialHash(gridHash, new PathHashData
            {
                Id = spline.CrossroadID,
                Position = position,
                Index = waypointIndex
            });
        }

        /// <summary>
        /// Looks up the bucket of a sampled point and, for each entry of another spline, intersects
        /// the segment starting at the sample index with the other spline's segment at its index. A
        /// crossing is inserted as a new waypoint into whichever path has no waypoint near it.
        /// </summary>
        private void DetectIntersections(RuntimeSegmentCustom spline, int index, Vector3 point)
        {
            // Same masking and modulo as AddToSpatialHash, so this reads the bucket the step 2.1
            // samples were written to.
            int gridHash = (HashMapHelper.GetHashMapPosition(point.Flat(), findIntersectionInterval) & BucketHash) % _hashHeads.Length;
            var path = spline.TempPath;

            // Iterate through the Points at point of interest
            int current = _hashHeads[gridHash];

            while (current != -1)
            {
                var data = _hashEntries[current].Data;

                if (data.Id != spline.CrossroadID) // Except the same path
                {
                    var otherSpline = splineBinding[data.Id];

                    int localIndex = index;
                    int dataIndex = data.Index;

                    long localCompositeKey = ((long)spline.CrossroadID << 32) | (uint)localIndex;
                    long otherCompositeKey = ((long)otherSpline.CrossroadID << 32) | (uint)data.Index;

                    if (!IsPairProcessed(localCompositeKey, otherCompositeKey))
                    {
                        var otherPath = otherSpline.TempPath;

                        // Both indices need a following waypoint, because each side is tested as
                        // the segment from its index to the next.
                        if (localIndex + 1 < path.Waypoints.Count && dataIndex + 1 < otherPath.Waypoints.Count)
                        {
                            Vector3 p1 = path.Waypoints[localIndex];
                            Vector3 p2 = path.Waypoints[localIndex + 1];

                            Vector3 p3 = otherPath.Waypoints[dataIndex];
                            Vector3 p4 = otherPath.Waypoints[dataIndex + 1];

                            float intersectionPointDistanceSqCopy = intersectionPointDistanceSq;

                            // Check if the lines have the same beginning or end
                            if (!(localIndex == 0 && dataIndex == 0 && Vector3.SqrMagnitude(p1 - p3) < intersectionPointDistanceSqCopy))
                            {
                                if (!(localIndex == 0 && dataIndex + 1 == otherPath.Waypoints.Count - 1 && Vector3.SqrMagnitude(p1 - p4) < intersectionPointDistanceSqCopy))
                                {
                                    if (!(dataIndex == 0 && localIndex + 1 == path.Waypoints.Count - 1 && Vector3.SqrMagnitude(p3 - p2) < intersectionPointDistanceSqCopy))
                                    {
                                        // Only the outermost segments are stretched by
                                        // lengthenLine, so a path that stops just short of another
                                        // one can still hit it.
                                        if (localIndex == 0)
                                        {
                                            p1 += -Vector3.Normalize(path.Waypoints[localIndex + 1] - path.Waypoints[localIndex]) * lengthenLine;
                                        }

                                        if (localIndex + 1 == path.Waypoints.Count - 1)
                                        {
                                            p2 += Vector3.Normalize(path.Waypoints[localIndex + 1] - path.Waypoints[localIndex]) * lengthenLine;
                                        }

                                        if (dataIndex == 0)
                                        {
                                            p3 += -Vector3.Normalize(otherPath.Waypoints[dataIndex + 1] - otherPath.Waypoints[dataIndex]) * lengthenLine;
                                        }

                                        if (dataIndex + 1 == otherPath.Waypoints.Count - 1)
                                        {
                                            p4 += Vector3.Normalize(otherPath.Waypoints[dataIndex + 1] - otherPath.Waypoints[dataIndex]) * lengthenLine;
                                        }

                                        Vector3 insert = VectorExtensions.GetIntersectionPointCoordinates3DSpaceWithCheckIntersection(p1, p2, p3, p4);

                                        // A zero vector from the intersection helper is treated as
                                        // no crossing.
                                        if (insert != default)
                                        {
                                            float distanceTocurrent = Vector3.SqrMagnitude(path.Waypoints[localIndex] - insert);
                                            float distanceToCurrentNext = Vector3.SqrMagnitude(path.Waypoints[localIndex + 1] - insert);

                                            float distanceToOther = Vector3.SqrMagnitude(otherPath.Waypoints[dataIndex] - insert);
                                            float distanceToOtherNext = Vector3.SqrMagnitude(otherPath.Waypoints[dataIndex + 1] - insert);

                                            // The crossing is inserted only if it is farther than
                                            // the merge distance from both ends of the segment;
                                            // otherwise the existing waypoint is close enough to
                                            // be linked in step 3.
                                            if (distanceTocurrent > intersectionPointDistanceSq && distanceToCurrentNext > intersectionPointDistanceSq)
                                            {
                                                path.Waypoints.Insert(localIndex + 1, insert);
                                            }

                                            if (distanceToOther > intersectionPointDistanceSq && distanceToOtherNext > intersectionPointDistanceSq)
                                            {
                                                otherPath.Waypoints.Insert(dataIndex + 1, insert);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                current = _hashEntries[current].Next;
            }
        }

        /// <summary>
        /// Step 2.1 for one spline: walks the path at findIntersectionInterval and registers each
        /// sample through IntersectionSearchProcessor.
        /// </summary>
        private void ProcessSplineIntersections(RuntimeSegmentCustom spline, PathData path)
        {
            var points = path.Waypoints;

            var roadProcessor = new IntersectionSearchProcessor
            {
                Manager = this,
                Spline = spline
            };

            RoadUtils.IterateAlongRoad(points, findIntersectionInterval, ref roadProcessor);
        }

        /// <summary>
        /// Step 2.2 for one spline: walks the path at findIntersectionInterval * multiplier and
        /// tests each sample through IntersectionLookupProcessor.
        /// </summary>
        private void CalculatePathIntersections(RuntimeSegmentCustom spline, PathData path, float multiplier)
        {
            var points = path.Waypoints;

            var roadProcessor = new IntersectionLookupProcessor
            {
                Manager = this,
                Spline = spline
            };

            RoadUtils.IterateAlongRoad(points, findIntersectionInterval * multiplier, ref roadProcessor);
        }

        /// <summary>
        /// Recorded IDs decide in step 4 whether a spline is split or kept whole.
        /// </summary>
        private void RegisterIntersection(int segmentId)
        {
            _intersectedSplineIds.Add(segmentId);
        }

        /// <summary>
        /// Prepends a link to sourceId's list: the new entry's Next is the old head, and the head
        /// becomes the new entry. Duplicate targets are not filtered.
        /// </summary>
        private void RegisterClosePoint(long sourceId, long targetId, Dictionary<long, int> heads, List<ClosePointEntry> entries)
        {
            int nextIndex = -1;
            if (heads.TryGetValue(sourceId, out int head))
            {
                nextIndex = head;
            }

            entries.Add(new ClosePointEntry
            {
                TargetKnotId = targetId,
                Next = nextIndex
            });

            heads[sourceId] = entries.Count - 1;
        }

        /// <summary>
        /// Adds the nodes of a linked knot to the crossroad being built and marks that knot as
        /// skipped. A target with no piece ending at it is ignored.
        /// </summary>
        private void ProcessMergedPoint(long mergedIdLong, HashSet<long> skipPoints, List<TrafficNodeData> nodes, Dictionary<int, RuntimeSegmentCustom> splineBinding)
        {
            if (!_interHeads.TryGetValue(mergedIdLong, out int entryIndex))
            {
                return;
            }

            if (!skipPoints.Contains(mergedIdLong))
            {
                skipPoints.Add(mergedIdLong);
            }

            // The position stored at first registration is the reference for choosing each piece's
            // nearest node.
            Vector3 pointCoordinates = _interPositions[mergedIdLong];

            while (entryIndex != -1)
            {
                var entry = _interEntries[entryIndex];

                if (splineBinding.TryGetValue(entry.SplineIdx, out var spline))
                {
                    var closestNode = spline.GetClosestNode(pointCoordinates);
                    nodes.TryToAdd(closestNode);
                }

                entryIndex = entry.Next;
            }
        }

        /// <summary>
        /// Prepends an entry to its bucket; the newest entry is found first when the bucket is
        /// walked.
        /// </summary>
        private void AddToSpatialHash(int gridHash, PathHashData data)
        {
            int storageIndex = (gridHash & BucketHash) % _hashHeads.Length;

            _hashEntries.Add(new PathHashEntry
            {
                Data = data,
                Next = _hashHeads[storageIndex]
            });

            _hashHeads[storageIndex] = _hashEntries.Count - 1;
        }

        /// <summary>
        /// Returns true if the pair of points has already been processed, otherwise marks it as processed.
        /// </summary>
        private bool IsPairProcessed(long k1, long k2)
        {
            long min = math.min(k1, k2);
            ulong max = (ulong)math.max(k1, k2);

            ulong hash64 = (ulong)min ^ (max << 1);

            return !_processedPairs.Add(hash64);
        }

        /// <summary>
        /// Registers the position of an intersection point and maps a spline ID to it using an intrusive linked list (bucket and entry indices).
        /// </summary>
        private void RegisterSplineAtPoint(long pointId, Vector3 position, int splineId)
        {
            int nextEntryIndex = -1;

            if (_interHeads.TryGetValue(pointId, out int headIdx))
            {
                nextEntryIndex = headIdx;
            }
            else
            {
                _interPositions[pointId] = position;
            }

            _interEntries.Add(new IntersectionSplineEntry
            {
                SplineIdx = splineId,
                Next = nextEntryIndex
            });

            _interHeads[pointId] = _interEntries.Count - 1;
        }

        /// <summary>
        /// Sets the dead end types at the nodes.
        /// </summary>
        private void SetDeadEnd(RuntimeSegmentCustom straghtRoad)
        {
            var trafficNode1 = straghtRoad.GetNode(0);
            var trafficNode2 = straghtRoad.GetNode(1);

            if (trafficNode1.ConnectedExternalNode != null)
            {
                trafficNode1.ConnectedExternalNode = null;
            }
            else
            {
                SetDeadEnd(trafficNode1);
            }

            if (trafficNode2.ConnectedExternalNode != null)
            {
                trafficNode2.ConnectedExternalNode = null;
            }
            else
            {
                SetDeadEnd(trafficNode2);
            }
        }

        /// <summary>
        /// Sets the node as a dead end type.
        /// </summary>
        private void SetDeadEnd(TrafficNodeData trafficNode)
        {
            switch (deadEndType)
            {
                case DeadEndType.DestroyVehicle:
                    trafficNode.NodeType = Gameplay.Road.TrafficNodeType.VehicleDestroyNode;
                    break;
                case DeadEndType.UTurn:

                    if (!trafficNode.IsOneWay)
                    {
                        for (int j = 0; j < trafficNode.GetLaneCount(); j++)
                        {
                            var uTurnPath = RuntimeGenerationUtils.CreateUTurnPath(trafficNode, j, -1);
                            uTurnPath.SetSpeedLimitByKmh(turnSpeedLimit);
                            trafficNode.Owner.AddPath(trafficNode, uTurnPath);
                        }
                    }
                    else
                    {
                        if (trafficNode.IsEndOfOneWay)
                        {
                            trafficNode.NodeType = Gameplay.Road.TrafficNodeType.VehicleDestroyNode;
                        }
                    }

                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Quantizes a point to centimetres in x and z and ignores y: x is packed into the high 32
        /// bits and z into the low 32. x = 12.341 and z = -3.2 give 1234 and -320, so the key is
        /// 1234 &lt;&lt; 32 | 0xFFFFFEC0; points within the same centimetre share a key.
        /// </summary>
        private static long GetKnotId(Vector3 position)
        {
            long rx = (long)math.round(position.x * 100f);
            long rz = (long)math.round(position.z * 100f);

            return (rx << 32) | (rz & 0xFFFFFFFFL);
        }

        /// <summary>
        /// Returns a segment's paths and pedestrian nodes to their pools. With onlyInternalObjects,
        /// the traffic nodes and segment stay alive and their path indices and crosswalk references
        /// are reset. Otherwise the nodes and the segment themselves are pooled.
        /// </summary>
        private void ClearSegment(RuntimeSegmentCustom segment, bool onlyInternalObjects = false)
        {
            var allPaths = segment.GetAllPaths();

            foreach (var trafficPath in allPaths)
            {
                trafficPath.Clear();
                pathPool.Push(trafficPath);
            }

            for (int i = 0; i < segment.PedestrianNodes.Count; i++)
            {
                var node = segment.PedestrianNodes[i];
                node.Clear();
                pedestrianNodePool.Push(node);
            }

            if (onlyInternalObjects)
            {
                var nodes = segment.GetNodes();

                foreach (var node in nodes)
                {
                    node.MinLocalPathIndex = 0;
                    node.MaxLocalPathIndex = 0;
                    node.CrosswalkNodeRight = null;
                    node.CrosswalkNodeLeft = null;
                }

                segment.AllPaths.Clear();
                segment.PedestrianNodes.Clear();
            }
            else
            {
                var nodes = segment.GetNodes();

                foreach (var node in nodes)
                {
                    node.Clear();
                    trafficNodePool.Push(node);
                }

                segment.Clear();
                segmentPool.Push(segment);
            }
        }

        /// <summary>
        /// Handles segments removed from the road manager. During a run they are queued in
        /// _pendingRemoved and cleared in Clear; otherwise they are returned to the pools at once.
        /// </summary>
        private void RuntimeRoadManagerCustom_OnRemoved(List<RuntimeSegmentCustom> removeList)
        {
            lock (_removeLock)
            {
                if (_generating)
                {
                    _pendingRemoved.AddRange(removeList);
                    return;
                }

                for (int i = 0; i < removeList.Count; i++)
                {
                    var removeData = removeList[i];
                    ClearSegment(removeData);
                }
            }
        }
    }
}
