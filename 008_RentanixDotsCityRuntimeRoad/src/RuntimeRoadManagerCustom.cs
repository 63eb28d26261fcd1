/*
 * Turns runtime road segments into entities in the default world and removes them again. Each
 * added segment gets a record of the entities it uses: lane nodes, road graph paths, light
 * entities and pedestrian nodes with their links. Lane and pedestrian points that lie within
 * SameNodeDistance of each other become one reference-counted entity, found through a grid of
 * 0.1-unit cells, so neighbouring segments join up. Additions and removals run through a temporary
 * command buffer that is played back once per call, followed by SaveGraph and an OnAdded or
 * OnRemoved event. Segments handed over before Init are queued and added once the base init
 * routine finishes.
 */
using Rentanix.DotsCity.RuntimeRoad.Custom;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.Gameplay.Road;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.RuntimeRoad
{
    /// <summary>
    /// Puts runtime road segments into the default world and takes them out again: lane nodes,
    /// pedestrian nodes and light handlers become entities, lane paths become road graph entries.
    /// Segments meet where their lane (or walkway) points coincide: such a point is one entity
    /// shared by both segments and destroyed with the last of them.
    /// </summary>
    [DefaultExecutionOrder(-8000)]
    public class RuntimeRoadManagerCustom : RuntimeRoadManagerBase
    {
        /// <summary>
        /// Two points closer than this share one entity. It is half the 0.1-unit cell size of Cell,
        /// so a match always lies in the point's own cell or in one of the 26 around it.
        /// </summary>
        private const float SameNodeDistance = 0.05f;
        /// <summary>
        /// Gap used when searching for a free crossroad id: a taken 1000000 moves the search to
        /// 1000100, then 1000200, and so on.
        /// </summary>
        private const int CrossroadIdStep = 100;

        /// <summary>
        /// When set, paths are added to and removed from PathHashMap as segments come and go, and
        /// Awake registers PathHashMapSystem if the default world does not have it yet.
        /// </summary>
        [Tooltip("Keep the closest-road-path index (PathHashMapSystem) up to date with the runtime roads")]
        [SerializeField] private bool registerPathHashMap = true;

        /// <summary>
        /// Set by the most recent Awake and cleared in OnDestroy only if it still points at this
        /// manager.
        /// </summary>
        public static RuntimeRoadManagerCustom Instance { get; private set; }

        /// <summary>
        /// Raised with the segments just taken out; the world holds nothing of them any more, so
        /// their data may be pooled.
        /// </summary>
        public event Action<List<RuntimeSegmentCustom>> OnRemoved;

        /// <summary>
        /// Raised with the segments just put into the world, once their entities exist.
        /// </summary>
        public event Action<List<RuntimeSegmentCustom>> OnAdded;

        public IReadOnlyList<RuntimeSegmentCustom> Segments => segments;

        /// <summary>
        /// One entity shared by every segment whose point lies at Position; Users counts those
        /// segments and the entity is destroyed when it reaches zero.
        /// </summary>
        private sealed class Shared
        {
            public Vector3 Position;
            public Entity Entity;
            public int Users;
        }

        /// <summary>
        /// Everything one added segment holds in the world, kept so that RemoveInternal can undo
        /// exactly that much and leave other segments' shares alone.
        /// </summary>
        private sealed class SegmentRecord
        {
            public int CrossroadId;
            /// <summary>
            /// Indexed [local node][lane]; right lanes are the departing ones and get the light of
            /// their node.
            /// </summary>
            public Entity[][] RightLanes;
            public Entity[][] LeftLanes;
            public Entity[] PedestrianNodes;
            /// <summary>
            /// Only connections this segment actually created, so removal does not cut links owned
            /// by other segments.
            /// </summary>
            public readonly List<(Entity, Entity)> PedestrianLinks = new List<(Entity, Entity)>();
            public readonly List<Entity> Lights = new List<Entity>();
            /// <summary>
            /// Lane and pedestrian entities whose light reference this segment set, cleared on
            /// removal because shared entities can outlive the segment.
            /// </summary>
            public readonly List<Entity> LitLanes = new List<Entity>();
            public readonly List<Entity> LitPedestrianNodes = new List<Entity>();
        }

        /// <summary>
        /// Segments in the world, in the order they were added.
        /// </summary>
        private readonly List<RuntimeSegmentCustom> segments = new List<RuntimeSegmentCustom>();
        /// <summary>
        /// Segments handed over before Init, added by InitAndAddPending.
        /// </summary>
        private readonly List<RuntimeSegmentCustom> pending = new List<RuntimeSegmentCustom>();
        /// <summary>
        /// Compared by reference, so two segments that compare equal are still kept apart.
        /// </summary>
        private readonly Dictionary<RuntimeSegmentCustom, SegmentRecord> records = new Dictionary<RuntimeSegmentCustom, SegmentRecord>(ReferenceEqualityComparer.Instance);
        /// <summary>
        /// Cell coordinates from Cell mapped to the shared entries in that cell.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<Shared>> laneNodes = new Dictionary<(int, int, int), List<Shared>>();
        private readonly Dictionary<(int, int, int), List<Shared>> pedestrianNodes = new Dictionary<(int, int, int), List<Shared>>();
        private readonly HashSet<int> crossroadIds = new HashSet<int>();
        /// <summary>
        /// Start of the search for free crossroad ids; it only ever grows, by CrossroadIdStep.
        /// </summary>
        private int nextCrossroadId = 1000000;
        /// <summary>
        /// Hands out CrossroadIndex values; they are never reused after a removal.
        /// </summary>
        private int crossroadCounter;
        private int pedestrianNodeCounter;

        protected override void Awake()
        {
            base.Awake();
            Instance = this;

            // Checks first so that a second manager, or a world that already runs the system, does
            // not register it twice.
            if (registerPathHashMap && World.DefaultGameObjectInjectionWorld.GetExistingSystem(typeof(PathHashMapSystem)) == SystemHandle.Null)
            {
                PathHashMapSystem.Register();
            }
        }

        private void Start()
        {
            // Waits for the base init routine before flushing queued segments.
            StartCoroutine(InitAndAddPending());
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Adds the segments now, or as soon as the road graph is ready.
        /// </summary>
        public void AddSegments(List<RuntimeSegmentCustom> newSegments)
        {
            // Before Init the graph cannot take paths, so the segments wait in pending;
            // RemoveSegments can still take them out of there.
            if (!Init)
            {
                pending.AddRange(newSegments);
                return;
            }

            AddNow(newSegments, 0, newSegments.Count);
        }

        /// <summary>
        /// Adds addSegmentPerIteration segments a frame, then calls onResult with the list.
        /// </summary>
        public void AddSegmentsBatched(List<RuntimeSegmentCustom> newSegments, Action<List<RuntimeSegmentCustom>> onResult = null, int addSegmentPerIteration = 20)
        {
            // With no completion source the coroutine just finishes; onResult still gets the full
            // list.
            StartCoroutine(AddBatched(newSegments, onResult, addSegmentPerIteration, null));
        }

        /// <summary>
        /// As AddSegmentsBatched; the task completes after the last batch.
        /// </summary>
        public Task AddSegmentsBatchedAsync(List<RuntimeSegmentCustom> newSegments, Action<List<RuntimeSegmentCustom>> onResult = null, int addSegmentPerIteration = 20)
        {
            // The task completes only after the last batch has been played back and onResult has
            // run.
            var completion = new TaskCompletionSource<bool>();
            StartCoroutine(AddBatched(newSegments, onResult, addSegmentPerIteration, completion));
            return completion.Task;
        }

        public void RemoveSegment(RuntimeSegmentCustom segment) => RemoveSegments(new List<RuntimeSegmentCustom> { segment });

        /// <summary>
        /// Takes the segments out of the world (their vehicles and pedestrians too) and raises
        /// OnRemoved with those that were in it.
        /// </summary>
        public void RemoveSegments(List<RuntimeSegmentCustom> oldSegments)
        {
            // Only segments that were queued or in the world end up here; others are skipped
            // without notice.
            var removed = new List<RuntimeSegmentCustom>(oldSegments.Count);
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            // Refreshes the PathHashMap reference before RemoveInternal edits it.
            UpdatePathHashmapRef();

            foreach (var segment in oldSegments)
            {
                // A queued segment has no entities yet, so dropping it from the queue is the whole
                // removal.
                if (pending.Remove(segment))
                {
                    removed.Add(segment);
                }
                else if (records.TryGetValue(segment, out var record))
                {
                    RemoveInternal(segment, record, ref commandBuffer);
                    removed.Add(segment);
                }
            }

            // Destructions are deferred until every listed segment has been processed, so entities
            // a later segment still refers to stay valid while it is torn down.
            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
            // SaveGraph is called once per removal call, after the path edits of every segment.
            SaveGraph();

            if (removed.Count > 0)
            {
                OnRemoved?.Invoke(removed);
            }
        }

        /// <summary>
        /// The lane node entity of a segment node's lane: a right (departing) or left (arriving) one.
        /// </summary>
        public Entity GetLaneEntity(TrafficNodeData node, int laneIndex, bool external)
        {
            // A segment that is not in the world (queued, removed or never added) gives
            // Entity.Null.
            if (!records.TryGetValue(node.Owner, out var record))
            {
                return Entity.Null;
            }

            // external picks the left (arriving) lanes, otherwise the right (departing) ones.
            var lanes = external ? record.LeftLanes[node.LocalNodeIndex] : record.RightLanes[node.LocalNodeIndex];
            // An out-of-range lane index gives Entity.Null rather than throwing.
            return laneIndex >= 0 && laneIndex < lanes.Length ? lanes[laneIndex] : Entity.Null;
        }

        public Entity GetPedestrianEntity(PedestrianNodeData node)
        {
            // The node's position in its owner's list is the index into the record, as filled by
            // AddPedestrianNodes.
            return records.TryGetValue(node.Owner, out var record) ? record.PedestrianNodes[node.Owner.PedestrianNodes.IndexOf(node)] : Entity.Null;
        }

        public IReadOnlyList<Entity> GetLightEntities(RuntimeSegmentCustom segment)
        {
            // Segments without lights, or not in the world, give an empty list.
            return records.TryGetValue(segment, out var record) ? record.Lights : Array.Empty<Entity>();
        }

        private IEnumerator InitAndAddPending()
        {
            yield return InitRoutine();

            if (pending.Count > 0)
            {
                // The queue is copied and cleared before adding, so the loop in AddNow works over
                // a fixed list.
                var list = new List<RuntimeSegmentCustom>(pending);
                pending.Clear();
                AddNow(list, 0, list.Count);
            }
        }

        private IEnumerator AddBatched(List<RuntimeSegmentCustom> newSegments, Action<List<RuntimeSegmentCustom>> onResult, int perIteration, TaskCompletionSource<bool> completion)
        {
            // Waits for Init, so batched adds may be started before the graph is ready.
            yield return new WaitUntil(() => Init);

            // The step is at least 1, so zero or negative sizes still move forward; 45 segments at
            // 20 a frame are added as 0-19, 20-39 and 40-44 over three frames.
            for (int start = 0; start < newSegments.Count; start += Math.Max(1, perIteration))
            {
                AddNow(newSegments, start, Math.Min(Math.Max(1, perIteration), newSegments.Count - start));
                yield return null;
            }

            // Receives the whole input list, including segments skipped because they were already
            // in the world.
            onResult?.Invoke(newSegments);
            completion?.SetResult(true);
        }

        private void AddNow(List<RuntimeSegmentCustom> newSegments, int start, int count)
        {
            var commandBuffer = new EntityCommandBuffer(Allocator.Temp);
            var added = new List<RuntimeSegmentCustom>(count);
            // Refreshes the PathHashMap reference before AddPaths writes to it.
            UpdatePathHashmapRef();

            for (int i = start; i < start + count; i++)
            {
                var segment = newSegments[i];

                // Skips segments already in the world; a repeat within the same list is skipped
                // too, because AddInternal records a segment at once.
                if (!records.ContainsKey(segment))
                {
                    AddInternal(segment, ref commandBuffer);
                    added.Add(segment);
                }
            }

            commandBuffer.Playback(EntityManager);
            commandBuffer.Dispose();
            // Graph state is saved once per batch, after playback.
            SaveGraph();

            if (added.Count > 0)
            {
                // Raised only if something new went in, and only with the segments that did.
                OnAdded?.Invoke(added);
            }
        }

        private void AddInternal(RuntimeSegmentCustom segment, ref EntityCommandBuffer commandBuffer)
        {
            // A segment without an id (0), or with one already taken by another segment, gets the
            // next free id at or after nextCrossroadId.
            if (segment.CrossroadID == 0 || crossroadIds.Contains(segment.CrossroadID))
            {
                // nextCrossroadId is not advanced after it is handed out, so the next segment that
                // needs one finds it taken here and steps past it.
                while (crossroadIds.Contains(nextCrossroadId))
                {
                    nextCrossroadId += CrossroadIdStep;
                }

                segment.CrossroadID = nextCrossroadId;
            }

            crossroadIds.Add(segment.CrossroadID);
            // Taken before any entity is made, since lane nodes and lights store it.
            segment.CrossroadIndex = crossroadCounter++;

            var record = new SegmentRecord
            {
                CrossroadId = segment.CrossroadID,
                RightLanes = new Entity[segment.NodeCount][],
                LeftLanes = new Entity[segment.NodeCount][],
                PedestrianNodes = new Entity[segment.PedestrianNodes.Count],
            };

            // Recorded before its entities are built, so the helpers below can fill the record in
            // place.
            records.Add(segment, record);
            segments.Add(segment);

            foreach (var node in segment.GetNodes())
            {
                // Arrays are sized from the node's own lane counts before any lane is acquired, so
                // the lane loop can index them directly.
                record.RightLanes[node.LocalNodeIndex] = new Entity[node.GetLaneCount(false)];
                record.LeftLanes[node.LocalNodeIndex] = new Entity[node.GetLaneCount(true)];
            }

            foreach (var (node, lane, external) in segment.GetLanes())
            {
                var lanes = external ? record.LeftLanes : record.RightLanes;
                // Lanes come before paths because AddPaths reads these arrays for both ends of
                // every path.
                lanes[node.LocalNodeIndex][lane] = AcquireLaneNode(segment, node, lane, external);
            }

            AddPaths(segment, record);
            // Lights come before pedestrian nodes, which read record.Lights for their crosswalk
            // lights.
            AddLights(segment, record, ref commandBuffer);
            AddPedestrianNodes(segment, record);
        }

        private Entity AcquireLaneNode(RuntimeSegmentCustom segment, TrafficNodeData node, int lane, bool external)
        {
            // A lane point within SameNodeDistance of one from another segment reuses that
            // segment's entity.
            var position = node.GetLanePosition(lane, external);
            var shared = Acquire(laneNodes, position, out var created);

            // Only the creating segment sets the components; a later segment sharing the entity
            // leaves them as they are, including CrossRoadIndex.
            if (created)
            {
                // Created straight through EntityManager rather than the command buffer, so
                // AddPaths can read its PathConnectionElement buffer in the same call.
                var entity = shared.Entity = EntityManager.CreateEntity(TrafficNodeArchetype);
                var rotation = node.GetNodeRotation(external ? -1 : 1);
                EntityManager.SetComponentData(entity, LocalTransform.FromPositionRotation(position, rotation));
                EntityManager.SetComponentData(entity, new TrafficNodeComponent { CrossRoadIndex = segment.CrossroadIndex, LightEntity = Entity.Null });
                EntityManager.SetComponentData(entity, new TrafficNodeAvailableComponent { IsAvailable = true });
                // A parking point takes one vehicle; every other node type gets -1.
                EntityManager.SetComponentData(entity, new TrafficNodeCapacityComponent { Capacity = node.NodeType == TrafficNodeType.ParkingPoint ? 1 : -1 });
                EntityManager.SetComponentData(entity, new TrafficNodeSettingsComponent
                {
                    TrafficNodeType = node.NodeType,
                    LaneDirectionSide = external ? -1 : 1,
                    LaneIndex = lane,
                    ChanceToSpawn = node.ChanceToSpawn,
                    Weight = node.Weight,
                    CustomAchieveDistance = node.CustomAchieveDistance,
                    HasCrosswalk = node.CrosswalkNodeRight != null,
                    AllowedRouteRandomizeSpawning = true,
                    IsAvailableForSpawn = true,
                    IsAvailableForSpawnTarget = true,
                });
            }

            return shared.Entity;
        }

        /// <summary>
        /// Builds one graph path per node path, from this node's lane to the connected node's lane,
        /// and keeps the global indices on the segment for removal.
        /// </summary>
        private void AddPaths(RuntimeSegmentCustom segment, SegmentRecord record)
        {
            // Persistent, since the list lives on the segment until RemoveInternal reads it.
            var takenPaths = new NativeList<int>(segment.AllPaths.Count, Allocator.Persistent);
            // Every path of an intersection segment is marked as entering a crossroad.
            var options = segment.Intersection ? PathOptions.EnterOfCrossroad : PathOptions.None;

            foreach (var node in segment.GetNodes())
            {
                foreach (var path in segment.GetNodePaths(node))
                {
                    var target = segment.GetNode(path.ConnectedNodeIndex);
                    // An external path starts on a left (arriving) lane of its node and ends on a
                    // right lane of the target, the other way round for internal paths.
                    var source = (path.External ? record.LeftLanes : record.RightLanes)[node.LocalNodeIndex][path.SourceLaneIndex];
                    var connected = (path.External ? record.RightLanes : record.LeftLanes)[target.LocalNodeIndex][path.ConnectedLaneIndex];
                    // Each waypoint becomes a route node with the path's speed limit and traffic
                    // group; the array is freed as soon as the graph has taken the path.
                    var routeNodes = new NativeArray<RouteNodeData>(path.Waypoints.Count, Allocator.Temp);

                    for (int i = 0; i < routeNodes.Length; i++)
                    {
                        routeNodes[i] = new RouteNodeData { Position = path.Waypoints[i], SpeedLimit = path.SpeedLimit, ForwardNodeDirection = true, TrafficGroup = path.TrafficGroup };
                    }

                    // Paths of the same crossroad, start node, side and target node share this
                    // key; setting the lowest bit keeps it from ever being 0.
                    var parallelKey = HashCode.Combine(segment.CrossroadID, node.LocalNodeIndex, path.External, path.ConnectedNodeIndex) | 1;
                    var globalPath = graph.AddPath(source, connected, routeNodes, options, parallelKey, path.SourceLaneIndex);
                    routeNodes.Dispose();

                    // The resolver is what RemoveInternal asks to find the source node again.
                    nodeResolver.SetPath(globalPath, source, connected);
                    // Links the source lane entity to the new path so that traffic on it can find
                    // its way forward.
                    EntityManager.GetBuffer<PathConnectionElement>(source).Add(new PathConnectionElement { GlobalPathIndex = globalPath, ConnectedNodeEntity = connected });
                    path.GlobalPathIndex = globalPath;
                    takenPaths.Add(globalPath);

                    if (RegisterPathHashMap)
                    {
                        // Stores the path's route nodes for the closest-path lookup.
                        PathHashMap.ValueRW.AddPath(globalPath, graph.GetRouteNodes(globalPath));
                    }
                }
            }

            segment.TakenPaths = takenPaths;
        }

        private void AddLights(RuntimeSegmentCustom segment, SegmentRecord record, ref EntityCommandBuffer commandBuffer)
        {
            var container = segment.LightStateContainer;

            // A segment with lights turned off, or without a state container, gets no light
            // entities and its lanes keep Entity.Null.
            if (!segment.TrafficLightEnabled || container == null)
            {
                return;
            }

            for (int i = 0; i < container.LightCount; i++)
            {
                // One light entity per light slot, in slot order, so a node's LightIndex indexes
                // record.Lights.
                record.Lights.Add(CreateLightEntity(ref commandBuffer, container.GetLightStates(i), segment.CrossroadIndex, segment.CrossroadID, i));
            }

            foreach (var node in segment.GetNodes())
            {
                // Nodes with no light, or one outside the created range, are left unlit.
                if (node.LightIndex < 0 || node.LightIndex >= record.Lights.Count)
                {
                    continue;
                }

                // Only departing lanes are tied to the light; arriving lanes keep whatever they
                // had.
                foreach (var entity in record.RightLanes[node.LocalNodeIndex])
                {
                    var trafficNode = EntityManager.GetComponentData<TrafficNodeComponent>(entity);
                    trafficNode.LightEntity = record.Lights[node.LightIndex];
                    EntityManager.SetComponentData(entity, trafficNode);
                    record.LitLanes.Add(entity);
                }
            }
        }

        /// <summary>
        /// Builds or reuses a pedestrian entity for each walkway point, sets crosswalk light data,
        /// then links the points along the walkway.
        /// </summary>
        private void AddPedestrianNodes(RuntimeSegmentCustom segment, SegmentRecord record)
        {
            var nodes = segment.PedestrianNodes;

            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                // Every node gets a new id on each add, from a counter that never goes down.
                node.RuntimeID = ++pedestrianNodeCounter;
                var shared = Acquire(pedestrianNodes, node.Position, out var created);

                if (created)
                {
                    var entity = shared.Entity = EntityManager.CreateEntity(PedestrianNodeArchetype);
                    EntityManager.SetComponentData(entity, LocalTransform.FromPositionRotation(node.Position, quaternion.identity));
                    EntityManager.SetComponentData(entity, new NodeCapacityComponent { MaxAvailableCount = -1 });
                    EntityManager.SetComponentData(entity, new NodeLightSettingsComponent { LightEntity = Entity.Null, CrosswalkIndex = -1 });
                    EntityManager.SetComponentData(entity, new NodeSettingsComponent
                    {
                        NodeType = node.PedestrianNodeType,
                        NodeShapeType = node.NodeShapeType,
                        ChanceToSpawn = node.ChanceToSpawn,
                        Weight = node.Weight,
                        CustomAchieveDistance = node.CustomAchieveDistance,
                        CanSpawnInView = node.CanSpawnInView,
                        MaxPathWidth = node.Width,
                        Height = node.Height,
                        HasMovementRandomOffset = node.HasMovementRandomOffset ? 1 : 0,
                    });
                }

                // Indexed like segment.PedestrianNodes, which Link and GetPedestrianEntity rely
                // on.
                record.PedestrianNodes[i] = shared.Entity;
                var trafficNode = segment.GetConnectedNode(node);

                // Only a node that is the right or left crosswalk point of its traffic node counts
                // as a crosswalk.
                if (trafficNode != null && (trafficNode.CrosswalkNodeRight == node || trafficNode.CrosswalkNodeLeft == node))
                {
                    // A light index outside the segment's lights leaves the crosswalk without a
                    // light.
                    var hasLight = node.LightIndex >= 0 && node.LightIndex < record.Lights.Count;
                    EntityManager.SetComponentData(shared.Entity, new NodeLightSettingsComponent
                    {
                        HasCrosswalk = true,
                        LightEntity = hasLight ? record.Lights[node.LightIndex] : Entity.Null,
                        CrosswalkIndex = segment.CrossroadID + node.ConnectedNodeIndex,
                    });
                    record.LitPedestrianNodes.Add(shared.Entity);
                }
            }

            // Linking waits for the first loop, so every node of the segment already has its
            // entity.
            for (int i = 0; i < nodes.Count; i++)
            {
                var node = nodes[i];
                Link(record, node, node.Next);
                Link(record, node, node.Previous);

                if (node.CustomConnectedNodes != null)
                {
                    foreach (var other in node.CustomConnectedNodes)
                    {
                        Link(record, node, other);
                    }
                }

                var trafficNode = node.CrosswalkNode ? segment.GetConnectedNode(node) : null;

                // Only the right crosswalk point links across, so each crossing is linked once
                // from right to left.
                if (trafficNode != null && trafficNode.CrosswalkNodeRight == node)
                {
                    Link(record, node, trafficNode.CrosswalkNodeLeft);
                }
            }
        }

        /// <summary>
        /// Links two pedestrian points of the same segment and records the link if AddConnection
        /// reports it as made.
        /// </summary>
        private void Link(SegmentRecord record, PedestrianNodeData node, PedestrianNodeData other)
        {
            // Points of other segments, or a missing neighbour, are not linked from here; shared
            // entities already join segments.
            if (other == null || other.Owner != node.Owner)
            {
                return;
            }

            var from = record.PedestrianNodes[node.Owner.PedestrianNodes.IndexOf(node)];
            var to = record.PedestrianNodes[node.Owner.PedestrianNodes.IndexOf(other)];

            // Two points merged into one entity would give a link to itself, so that case is
            // skipped.
            if (from != to && PedestrianNodeEntityUtils.AddConnection(EntityManager, from, to, node.Weight, other.Weight))
            {
                record.PedestrianLinks.Add((from, to));
            }
        }

        /// <summary>
        /// Undoes AddInternal for one segment; entity destruction goes through the command buffer,
        /// while component and buffer edits happen at once.
        /// </summary>
        private void RemoveInternal(RuntimeSegmentCustom segment, SegmentRecord record, ref EntityCommandBuffer commandBuffer)
        {
            var takenPaths = segment.TakenPaths;
            // Traffic is destroyed and paths unselected while the path indices are still valid in
            // the graph.
            DestroyTraffic(ref commandBuffer, takenPaths);
            UnselectPaths(ref commandBuffer, takenPaths);

            for (int i = 0; i < takenPaths.Length; i++)
            {
                var globalPath = takenPaths[i];
                var source = nodeResolver.TryToGetSourceNode(globalPath);
                // The source lane node can be shared with another segment, so only this segment's
                // path entries are taken out of its buffer.
                var connections = EntityManager.GetBuffer<PathConnectionElement>(source);

                // Walks backwards so RemoveAt does not shift an entry past the loop.
                for (int j = connections.Length - 1; j >= 0; j--)
                {
                    if (connections[j].GlobalPathIndex == globalPath)
                    {
                        connections.RemoveAt(j);
                    }
                }

                graph.RemovePath(globalPath);
                nodeResolver.RemovePath(globalPath);

                if (RegisterPathHashMap)
                {
                    PathHashMap.ValueRW.RemovePath(globalPath);
                }
            }

            // Scratch list handed to DestroyPedestrian for each pedestrian node that is destroyed.
            var connected = new NativeList<Entity>(Allocator.Temp);

            foreach (var (from, to) in record.PedestrianLinks)
            {
                // Pedestrians on the link are cleared in both directions before the connection is
                // cut.
                DestroyPedestrian(ref commandBuffer, from, to);
                DestroyPedestrian(ref commandBuffer, to, from);
                PedestrianNodeEntityUtils.RemoveConnection(EntityManager, from, to);
            }

            // Light references are cleared before anything is released, so a shared node that
            // outlives this segment does not point at a destroyed light.
            foreach (var entity in record.LitLanes)
            {
                var trafficNode = EntityManager.GetComponentData<TrafficNodeComponent>(entity);
                trafficNode.LightEntity = Entity.Null;
                EntityManager.SetComponentData(entity, trafficNode);
            }

            foreach (var entity in record.LitPedestrianNodes)
            {
                // Resets the crosswalk data to what AddPedestrianNodes gives a plain node.
                EntityManager.SetComponentData(entity, new NodeLightSettingsComponent { LightEntity = Entity.Null, CrosswalkIndex = -1 });
            }

            // Shared lane entities are destroyed only when this segment was their last user.
            foreach (var lanes in record.RightLanes)
            {
                Release(laneNodes, lanes, ref commandBuffer);
            }

            foreach (var lanes in record.LeftLanes)
            {
                Release(laneNodes, lanes, ref commandBuffer);
            }

            foreach (var entity in record.PedestrianNodes)
            {
                // A pedestrian node is destroyed only when this segment was its last user, after
                // its remaining pedestrians are cleared.
                if (ReleaseOne(pedestrianNodes, entity))
                {
                    DestroyPedestrian(ref commandBuffer, entity, ref connected);
                    commandBuffer.DestroyEntity(entity);
                }
            }

            foreach (var light in record.Lights)
            {
                commandBuffer.DestroyEntity(light);
            }

            connected.Dispose();
            // The list was already read above, so the segment can be disposed and its path list
            // reset.
            segment.Dispose();
            segment.TakenPaths = default;
            // Frees the id so a later segment may take it again.
            crossroadIds.Remove(record.CrossroadId);
            records.Remove(segment);
            segments.Remove(segment);
        }

        private void Release(Dictionary<(int, int, int), List<Shared>> index, Entity[] entities, ref EntityCommandBuffer commandBuffer)
        {
            foreach (var entity in entities)
            {
                // Entities that are not in the index give false and are left alone.
                if (ReleaseOne(index, entity))
                {
                    commandBuffer.DestroyEntity(entity);
                }
            }
        }

        /// <summary>
        /// Drops one user of the shared entity; true when it was the last.
        /// </summary>
        private static bool ReleaseOne(Dictionary<(int, int, int), List<Shared>> index, Entity entity)
        {
            // Scans every cell, since only the entity is known here and not its position; the cost
            // grows with the number of shared points.
            foreach (var cell in index)
            {
                var shared = cell.Value.Find(s => s.Entity == entity);

                if (shared != null)
                {
                    if (--shared.Users > 0)
                    {
                        return false;
                    }

                    // The entry leaves the index, so a later point at the same place creates a new
                    // entity.
                    cell.Value.Remove(shared);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The shared entry at position (within SameNodeDistance), or a new one to be filled.
        /// </summary>
        private static Shared Acquire(Dictionary<(int, int, int), List<Shared>> index, Vector3 position, out bool created)
        {
            // Cell size is 0.1: (1.23, 0, -0.07) falls in cell (12, 0, -1).
            var cell = Cell(position);

            for (int x = -1; x <= 1; x++)
            {
                for (int y = -1; y <= 1; y++)
                {
                    for (int z = -1; z <= 1; z++)
                    {
                        if (!index.TryGetValue((cell.Item1 + x, cell.Item2 + y, cell.Item3 + z), out var list))
                        {
                            continue;
                        }

                        // Takes the first entry closer than SameNodeDistance; entries are checked
                        // cell by cell, starting from the lowest neighbour.
                        var shared = list.Find(s => Vector3.Distance(s.Position, position) < SameNodeDistance);

                        if (shared != null)
                        {
                            shared.Users++;
                            created = false;
                            return shared;
                        }
                    }
                }
            }

            // A new entry goes into the point's own cell, which is where later searches around
            // nearby points will find it.
            if (!index.TryGetValue(cell, out var entries))
            {
                index.Add(cell, entries = new List<Shared>());
            }

            // The caller sets Entity when created is true.
            var entry = new Shared { Position = position, Users = 1 };
            entries.Add(entry);
            created = true;
            return entry;
        }

        /// <summary>
        /// Floor rather than a cast keeps negative coordinates in the right cell: -0.07 scaled by
        /// 10 floors to -1, not 0.
        /// </summary>
        private static (int, int, int) Cell(Vector3 position) =>
            ((int)Math.Floor(position.x * 10), (int)Math.Floor(position.y * 10), (int)Math.Floor(position.z * 10));
    }
}
