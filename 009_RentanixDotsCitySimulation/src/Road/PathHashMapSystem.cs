/*
 * Builds a spatial index of road paths so that a world position can be mapped to the index of the
 * nearest path. On its single update, a job samples every path of the PathGraphSystem singleton
 * into nodes: both end points, plus a point every Offset units of length. The cell hash of each
 * node is then recorded per path, the index is published as a Singleton component on the system
 * entity, and a second job fills a multi-hash map keyed by grid cell. Register must run first so
 * that exactly one Settings entity exists, and after that update the system disables itself. Paths
 * can later be added or removed through the Singleton, which keeps the cell map and the per-path
 * hash lists in step.
 */
using Rentanix.Extensions;
using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Rentanix.DotsCity.Core;

namespace Rentanix.DotsCity.Simulation.Road
{
    [DisableAutoCreation]
    [DisableAutoTypeRegistration]
    [BurstCompile]
    [UpdateInGroup(typeof(HashMapGroup))]
    public partial struct PathHashMapSystem : ISystem
    {
        /// <summary>
        /// Holds the cell hashes under which one path's nodes were stored; a hash repeats when
        /// several nodes of the path share a cell.
        /// </summary>
        internal struct NativeArrayIndexContainer
        {
            public NativeList<int> Data;
        }

        /// <summary>
        /// Grid cell size and sample spacing, read in OnUpdate through GetSingleton, so exactly one
        /// entity may carry this component.
        /// </summary>
        internal struct Settings : IComponentData
        {
            public float CellSize;
            public float Offset;
        }

        /// <summary>
        /// Lookup handle added to the system entity; its containers are the ones the system
        /// allocates in OnUpdate and disposes in OnDestroy.
        /// </summary>
        public struct Singleton : IComponentData
        {
            /// <summary>
            /// Keyed by grid cell hash; one cell can hold many nodes belonging to many paths.
            /// </summary>
            internal NativeParallelMultiHashMap<int, PathNodeComponent> HashMap;
            /// <summary>
            /// Per path, the cell hashes that RemovePath visits to find that path's nodes without
            /// scanning the whole map.
            /// </summary>
            internal UnsafeHashMap<int, NativeArrayIndexContainer> PathToHash;
            internal float CellSize;
            internal float Offset;

            public int GetClosestPath(float3 position, bool iterateAllOnFail = true)
            {
                var closestPath = -1;
                var closestDistance = float.MaxValue;

                // Searches the cell of the flattened position and its eight neighbours, so nodes
                // just across a cell border are still found; nodes further out are not seen by
                // this pass. The returned container is disposed once the loop ends.
                var positions = HashMapHelper.GetHashMapPosition9Cells(position.Flat(), CellSize);

                for (int i = 0; i < positions.Length; i++)
                {
                    if (HashMap.TryGetFirstValue(positions[i], out var it, out var nativeMultiHashMapIterator))
                    {
                        do
                        {
                            // Squared distance is enough for comparing candidates and avoids a
                            // square root.
                            var dist = math.distancesq(it.Position, position);

                            if (dist < closestDistance)
                            {
                                closestDistance = dist;
                                closestPath = it.Path;
                            }
                        } while (HashMap.TryGetNextValue(out it, ref nativeMultiHashMapIterator));
                    }
                }

                positions.Dispose();

                // Iterate all existing paths path if the closest one is not found
                if (closestPath == -1 & iterateAllOnFail)
                {
                    closestDistance = float.MaxValue;

                    foreach (var kvItem in HashMap)
                    {
                        var dist = math.distancesq(kvItem.Value.Position, position);

                        if (dist < closestDistance)
                        {
                            closestDistance = dist;
                            closestPath = kvItem.Value.Path;
                        }
                    }
                }

                return closestPath;
            }

            /// <summary>
            /// Adds a path at runtime with the same sampling as HashMapJob. The list entry must
            /// exist before any node is added, because the private AddPath appends to
            /// PathToHash[pathIndex]. pathNodes needs at least one element.
            /// </summary>
            public void AddPath(int pathIndex, NativeArray<RouteNodeData>.ReadOnly pathNodes)
            {
                float totalDistance = 0;

                PathToHash.Add(pathIndex, new NativeArrayIndexContainer()
                {
                    Data = new NativeList<int>(Allocator.Persistent),
                });

                // To prevent null references we have to add first and path top point
                AddPath(pathIndex, pathNodes[0].Position);
                // With a single node, first and last are the same, so that position is stored
                // twice.
                AddPath(pathIndex, pathNodes[pathNodes.Length - 1].Position);

                // We use vehicle spawn offset to spawn temporary positions during vehicle generation phase for the closest path determination
                // Instead of adding all the points we add only temporary nodes with offset distance      
                for (int i = 0; i < pathNodes.Length - 1; i++)
                {
                    var p1 = pathNodes[i].Position;
                    var p2 = pathNodes[i + 1].Position;                    
                    var direction = math.normalize(p2 - p1);
                    var distance = math.distance(p1, p2);
                    // totalDistance carries the length left over since the last sample across
                    // segment boundaries, so samples are spaced by Offset along the whole path
                    // instead of restarting at each segment.
                    totalDistance += distance;

                    // Steps the origin back along the current direction by the carried-over
                    // length. Example with Offset 5: a 12-unit segment yields samples at 5 and 10,
                    // leaving 2. A following 4-unit segment makes totalDistance 6 and puts the
                    // origin 2 units before its start, giving one sample 3 units into it, 5 units
                    // of length after the previous one, leaving 1.
                    var originPos = p1 - (totalDistance - distance) * direction;

                    while (totalDistance >= Offset)
                    {                        
                        originPos += Offset * direction;
                        AddPath(pathIndex, originPos);
                        totalDistance -= Offset;
                    }
                }
            }

            /// <summary>
            /// Indices with no entry are ignored.
            /// </summary>
            public void RemovePath(int pathIndex)
            {
                if (!PathToHash.TryGetValue(pathIndex, out var value))
                {
                    return;
                }

                // A hash that repeats in the list is scanned again but finds no remaining nodes of
                // this path.
                for (int i = 0; i < value.Data.Length; i++)
                {
                    if (HashMap.TryGetFirstValue(value.Data[i], out var it, out var nativeMultiHashMapIterator))
                    {
                        do
                        {
                            if (it.Path == pathIndex)
                            {
                                // Removes the entry under the iterator and keeps iterating, so
                                // every node of this path in the cell is removed while other
                                // paths' nodes stay.
                                HashMap.Remove(nativeMultiHashMapIterator);
                            }
                        } while (HashMap.TryGetNextValue(out it, ref nativeMultiHashMapIterator));
                    }
                }

                if (PathToHash[pathIndex].Data.IsCreated)
                {
                    // The Persistent list must be freed here because its entry is dropped on the
                    // next step.
                    PathToHash[pathIndex].Data.Dispose();
                }

                PathToHash.Remove(pathIndex);
            }

            /// <summary>
            /// Stores the flattened position under its cell hash and records that hash for the
            /// path, keeping both maps consistent.
            /// </summary>
            void AddPath(int pathIndex, float3 position)
            {
                var hash = HashMapHelper.GetHashMapPosition(position.Flat(), CellSize);

                HashMap.Add(hash, new PathNodeComponent()
                {
                    Path = pathIndex,
                    Position = position.Flat()
                });

                PathToHash[pathIndex].Data.Add(hash);
            }
        }

        /// <summary>
        /// One sample point of a path; Position is always stored flattened.
        /// </summary>
        public struct PathNodeComponent
        {
            public int Path;
            public float3 Position;
        }

        /// <summary>
        /// True once the static singleton copy has been fetched; OnDestroy resets it so the next
        /// lookup fetches again.
        /// </summary>
        public static bool Initialized { get; private set; }
        
        /// <summary>
        /// Starting capacity of the temporary node list and of the per-path map.
        /// </summary>
        private const int InitialCapacity = 10000;

        private NativeParallelMultiHashMap<int, PathNodeComponent> hashMap;
        private UnsafeHashMap<int, NativeArrayIndexContainer> pathToHash;
        /// <summary>
        /// Cached copy of the Singleton component used by the static GetClosestPath.
        /// </summary>
        static Singleton singleton;

        public static void Register()
        {
            // Default grid of 20-unit cells with a sample every 5 units of path length.
            Register(20, 5);
        }

        public static void Register(float cellSize, float offset)
        {
            // Several scene objects register it (the road manager, path selectors, the game's
            // pathfinding manager); the map and its settings exist once.
            if (World.DefaultGameObjectInjectionWorld.GetExistingSystem(typeof(PathHashMapSystem)) != SystemHandle.Null)
            {
                return;
            }

            // Settings goes on its own entity, which OnUpdate reads through GetSingleton.
            var entity = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntity();

            World.DefaultGameObjectInjectionWorld.EntityManager.AddComponentData(entity, new Settings()
            {
                CellSize = cellSize,
                Offset = offset
            });

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<PathHashMapSystem, HashMapGroup>(false);
        }

        /// <summary>
        /// The Singleton component exists only after OnUpdate has run, so this must not be called
        /// before then.
        /// </summary>
        public static int GetClosestPath(float3 position, bool iterateAllOnFail = true)
        {
            if (!Initialized)
            {
                var systemHandle = World.DefaultGameObjectInjectionWorld.GetExistingSystem(typeof(PathHashMapSystem));
                singleton = World.DefaultGameObjectInjectionWorld.EntityManager.GetComponentData<Singleton>(systemHandle);
                Initialized = true;
            }

            return singleton.GetClosestPath(position, iterateAllOnFail);
        }     
        
        #region System functions
        public void OnCreate(ref SystemState state)
        {            
            // The update waits for the path graph singleton, since HashMapJob reads it.
            state.RequireForUpdate<PathGraphSystem.Singleton>();
        }

        public void OnDestroy(ref SystemState state)
        {
            if (hashMap.IsCreated)
            {
                hashMap.Dispose();
            }

            if (pathToHash.IsCreated)
            {
                // Each per-path list is freed before the map that holds them.
                foreach (var kv in pathToHash)
                {
                    if (kv.Value.Data.IsCreated)
                    {
                        kv.Value.Data.Dispose();
                    }
                }

                pathToHash.Dispose();
            }

            Initialized = false;
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Temporary buffer for sampled nodes, passed to both jobs and disposed at the end of
            // this update.
            var tempNodes = new NativeList<PathNodeComponent>(InitialCapacity, Allocator.TempJob);

            var settings = SystemAPI.GetSingleton<Settings>();

            var hashMapJob = new HashMapJob()
            {
                Nodes = tempNodes,
                PathGraph = SystemAPI.GetSingleton<PathGraphSystem.Singleton>(),
                CellSize = settings.CellSize,
                Offset = settings.Offset
            };
            // Completed at once because the node count sizes hashMap.
            hashMapJob.Schedule().Complete();

            hashMap = new(tempNodes.Length, Allocator.Persistent);
            pathToHash = new(InitialCapacity, Allocator.Persistent);

            // Record the cell hashes of every sampled node per path so RemovePath can find them.
            for (int i = 0; i < tempNodes.Length; i++)
            {
                var node = tempNodes[i];

                if (!pathToHash.ContainsKey(node.Path))
                {
                    pathToHash.Add(node.Path, new NativeArrayIndexContainer()
                    {
                        Data = new NativeList<int>(Allocator.Persistent),
                    });
                }

                // Uses the same hashing as FillHashMapJob, so every recorded hash matches a key in
                // hashMap.
                pathToHash[node.Path].Data.Add(HashMapHelper.GetHashMapPosition(node.Position.Flat(), settings.CellSize));
            }

            // The Singleton is published before the map is filled; the fill job completes within
            // this same update, so lookups after it see the full map.
            state.EntityManager.AddComponentData(state.SystemHandle, new Singleton()
            {
                HashMap = hashMap,
                PathToHash = pathToHash,
                CellSize = settings.CellSize,
                Offset = settings.Offset
            });

            var fillHashMapJob = new FillHashMapJob()
            {
                Nodes = tempNodes,                
                HashMap = hashMap,
                CellSize = settings.CellSize
            };
            fillHashMapJob.Schedule().Complete();
            tempNodes.Dispose();

            // Runs once; afterwards the index changes only through the Singleton's AddPath and
            // RemovePath.
            state.Enabled = false;
        }

        [BurstCompile]
        private partial struct HashMapJob : IJob
        {
            /// <summary>
            /// Filled by Execute in path order, with each path's end points first.
            /// </summary>
            public NativeList<PathNodeComponent> Nodes;
            [ReadOnly] public PathGraphSystem.Singleton PathGraph;
            [ReadOnly] public float CellSize;
            [ReadOnly] public float Offset;

            public void Execute()
            {
                // Only the number of paths is taken from allPaths; each path's nodes come from
                // GetRouteNodes.
                var routes = PathGraph.allPaths;

                for (int i = 0; i < routes.Length; i++)
                {
                    AddPath(i);
                }
            }

            /// <summary>
            /// Same sampling as Singleton.AddPath, but output goes to Nodes instead of the maps.
            /// </summary>
            private void AddPath(int pathIndex)
            {
                var pathNodes = PathGraph.GetRouteNodes(pathIndex);
                float totalDistance = 0;

                // To prevent null references we have to add first and path top point
                AddPath(pathIndex, pathNodes[0].Position);
                AddPath(pathIndex, pathNodes[pathNodes.Length - 1].Position);

                // We use vehicle spawn offset to spawn temporary positions during vehicle generation phase for the closest path determination
                // Instead of adding all the points we add only temporary nodes with offset distance           
                for (int i = 0; i < pathNodes.Length - 1; i++)
                {
                    var p1 = pathNodes[i].Position;
                    var p2 = pathNodes[i + 1].Position;
                    var direction = math.normalize(p2 - p1);
                    var distance = math.distance(p1, p2);
                    totalDistance += distance;

                    var originPos = p1 - (totalDistance - distance) * direction;

                    while (totalDistance >= Offset)
                    {
                        originPos += Offset * direction;
                        AddPath(pathIndex, originPos);
                        totalDistance -= Offset;
                    }
                }
            }

            private void AddPath(int pathIndex, float3 position)
            {
                var pathNodeComponent = new PathNodeComponent()
                {
                    Path = pathIndex,
                    Position = position.Flat()
                };

                Nodes.Add(pathNodeComponent);
            }
        }

        [BurstCompile]
        private struct FillHashMapJob : IJob
        {
            /// <summary>
            /// Filled from a single-threaded job that completes before OnUpdate returns.
            /// </summary>
            [NativeDisableContainerSafetyRestriction] public NativeParallelMultiHashMap<int, PathNodeComponent> HashMap;
            [ReadOnly] public NativeList<PathNodeComponent> Nodes;
            [ReadOnly] public float CellSize;

            public void Execute()
            {
                foreach (var item in Nodes)
                {
                    // The key is the node's cell hash, matching what OnUpdate recorded in
                    // pathToHash.
                    var hash = HashMapHelper.GetHashMapPosition(item.Position.Flat(), CellSize);
                    HashMap.Add(hash, item);
                }
            }
        }
        #endregion
    }
}
