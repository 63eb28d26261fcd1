/*
 * Draws the remaining fixed route of each entity tagged with ShowPathTag as its own LineRenderer.
 * It builds the line from the route's node keys through the path graph singleton, then trims it so
 * it starts at the point nearest the car. PathRenderData is cached per entity in a dictionary. Its
 * route entity and destination decide whether the line is rebuilt in full or only trimmed at the
 * front. After the query loop, renderers of entities not seen that frame are destroyed, and
 * OnStopRunning destroys all of them.
 */
using Unity.Entities;
using UnityEngine;
using Unity.Transforms;
using System.Collections.Generic;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.ThirdParty.DormeLin.Components;
using Rentanix.DotsCity.Simulation.TrafficPublic;

namespace Rentanix.DotsCity.ThirdParty.DormeLin.PathRender.Systems
{
    /// <summary>
    /// Renders the remaining fixed route of cars tagged with ShowPathTag
    /// using a LineRenderer for debugging
    /// </summary>
    public partial class RenderSelectedPathSystem : SystemBase
    {
        /// <summary>
        /// Per-entity state. The point list and RenderBuffer start with room for 256 points, and
        /// UpdateLineRenderer grows the buffer. CurrentRouteEntity and CurrentDestination are what
        /// each frame compares against to decide on a rebuild.
        /// </summary>
        private class PathRenderData
        {
            public LineRenderer Renderer;
            public List<Vector3> CurrentPathPoints = new List<Vector3>(256);
            public Vector3[] RenderBuffer = new Vector3[256];
            public Entity CurrentRouteEntity = Entity.Null;
            public Vector3 CurrentDestination;
        }
        
        /// <summary>
        /// Entries are added lazily by GetOrCreateRenderData and removed only by
        /// CleanupInactiveRenderers or OnStopRunning.
        /// </summary>
        private readonly Dictionary<Entity, PathRenderData> _renderDataByEntity = new Dictionary<Entity, PathRenderData>();

        protected override void OnCreate()
        {
            // With both requirements, OnUpdate only runs when a tagged entity and the path graph
            // singleton exist, so the GetSingleton call there has something to read.
            RequireForUpdate<Rentanix.DotsCity.ThirdParty.DormeLin.PathRender.Components.ShowPathTag>();
            RequireForUpdate<Rentanix.DotsCity.Simulation.Road.PathGraphSystem.Singleton>();
        }

        /// <summary>
        /// Index and version both go into the name so a recycled entity index still gets a distinct
        /// object. The line starts disabled and is enabled only by UpdateLineRenderer once it has
        /// points.
        /// </summary>
        private LineRenderer CreatePathRenderer(Entity entity)
        {
            // Create unique GameObject for this entity's path
            var go = new GameObject($"SelectedPathRenderer_{entity.Index}_{entity.Version}");
            var lr = go.AddComponent<LineRenderer>();
            
            // Set up line renderer properties
            lr.material = MaterialRegistry.Instance.transparentMaterial;
            Color startColor = new Color(0f, 0.5f, 1f, 0.2f); // Light blue, very transparent
            lr.startColor = startColor;
            // Alpha rises from 0.2 at the car end to 0.8 at the destination end, so the far part
            // of the route reads stronger.
            lr.endColor = new Color(0f, 0.5f, 1f, 0.8f);
            lr.startWidth = 0.4f;
            lr.endWidth = 0.4f;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.enabled = false;
            
            return lr;
        }
        
        private PathRenderData GetOrCreateRenderData(Entity entity)
        {
            if (_renderDataByEntity.TryGetValue(entity, out var data))
            {
                return data;
            }
            
            data = new PathRenderData
            {
                Renderer = CreatePathRenderer(entity)
            };
            _renderDataByEntity.Add(entity, data);
            return data;
        }
        
        protected override void OnUpdate()
        {
            // Get path graph singleton once
            var pathGraphSingleton = SystemAPI.GetSingleton<Rentanix.DotsCity.Simulation.Road.PathGraphSystem.Singleton>();

            // Track which entities we've processed this frame
            var activeEntities = new HashSet<Entity>();

            // Process each car with path visualization
            foreach (var (trafficPath, routeComponent, localToWorld, entity) in
                     SystemAPI.Query<
                         RefRO<Rentanix.DotsCity.Simulation.Traffic.TrafficPathComponent>,
                         RefRO<Rentanix.DotsCity.Simulation.TrafficPublic.TrafficFixedRouteComponent>,
                         RefRO<Unity.Transforms.LocalToWorld>>().WithAll<Rentanix.DotsCity.ThirdParty.DormeLin.PathRender.Components.ShowPathTag>()
                     .WithEntityAccess())
            {
                // Recorded before the route check, so an entity whose route is invalid keeps its
                // renderer (hidden) instead of having it destroyed in cleanup.
                activeEntities.Add(entity);
                var data = GetOrCreateRenderData(entity);

                // Hide the path if the car has no valid route
                if (routeComponent.ValueRO.RouteEntity == Entity.Null ||
                    !EntityManager.HasBuffer<Rentanix.DotsCity.Simulation.TrafficPublic.FixedRouteNodeElement>(routeComponent.ValueRO.RouteEntity))
                {
                    // Resetting CurrentRouteEntity guarantees a full rebuild once a valid route
                    // appears again.
                    data.Renderer.enabled = false;
                    data.CurrentRouteEntity = Entity.Null;
                    data.CurrentPathPoints.Clear();
                    continue;
                }

                Vector3 currentPos = localToWorld.ValueRO.Position;
                
                // Rebuild when the route entity differs or the destination waypoint moved more
                // than 0.1 units. For example, a destination shifted by 0.05 keeps the cached
                // points.
                if (data.CurrentRouteEntity != routeComponent.ValueRO.RouteEntity ||
                    Vector3.Distance(trafficPath.ValueRO.DestinationWayPoint, data.CurrentDestination) > 0.1f)
                {
                    // Cache new route
                    data.CurrentRouteEntity = routeComponent.ValueRO.RouteEntity;
                    var routeBuffer = EntityManager.GetBuffer<Rentanix.DotsCity.Simulation.TrafficPublic.FixedRouteNodeElement>(routeComponent.ValueRO.RouteEntity, true);
                    data.CurrentPathPoints.Clear();
                    
                    // Position of the route's last node; a regular segment stops adding points
                    // once it comes within reach of this.
                    Unity.Mathematics.float3 finalDest = routeBuffer[routeBuffer.Length - 1].Position;

                    // Walks consecutive node pairs, so the last node only ever serves as endKey.
                    for (int i = 0; i < routeBuffer.Length - 1; i++)
                    {
                        int startKey = routeBuffer[i].PathKey;
                        int endKey = routeBuffer[i + 1].PathKey;

                        var startPath = pathGraphSingleton.GetRouteNodes(startKey);
                        bool isParallel = false;
                        // An endKey listed as parallel to startKey means the route changes lane
                        // between these two nodes.
                        var parallelPaths = pathGraphSingleton.GetParallelPaths(startKey, false);
                        for (int j = 0; j < parallelPaths.Length; j++)
                        {
                            if (parallelPaths[j] == endKey)
                            {
                                isParallel = true;
                                break;
                            }
                        }

                        if (isParallel)
                        {
                            // Interpolate across lanes for lane changes
                            var endPath = pathGraphSingleton.GetRouteNodes(endKey);
                            // t runs 0 to 1 over the shorter path's points, so the line starts on
                            // the start lane and ends on the end lane. With 5 points, t is 0,
                            // 0.25, 0.5, 0.75 and 1. With a single point, t is 1, placing it on
                            // the end lane.
                            int pointsToAdd = Unity.Mathematics.math.min(startPath.Length, endPath.Length);
                            for (int j = 0; j < pointsToAdd; j++)
                            {
                                float t = pointsToAdd > 1 ? (float)j / (pointsToAdd - 1) : 1f;
                                Vector3 pA = startPath[j].Position;
                                Vector3 pB = endPath[j].Position;
                                Vector3 lerped = Vector3.Lerp(pA, pB, t);
                                lerped.y += 0.2f; // Lift above ground
                                data.CurrentPathPoints.Add(lerped);
                            }
                            // Together with the loop's own increment, this makes the next pair
                            // start at endKey's successor, so the end lane's nodes are not added
                            // again.
                            i++; // Skip the parallel lane because we interpolated it
                        }
                        else
                        {
                            // Regular path - just add points
                            bool finished = false;
                            foreach (var node in startPath)
                            {
                                Vector3 pos = node.Position;
                                // Same 0.2 lift as the interpolated points, so the line sits above
                                // the road surface.
                                pos.y += 0.2f;
                                data.CurrentPathPoints.Add(pos);

                                // Within 0.5 units (0.25 squared) of the final destination,
                                // measured on the unlifted position. Setting finished stops both
                                // loops, so no later segments are appended.
                                if (Unity.Mathematics.math.distancesq(node.Position, finalDest) < 0.25f)
                                {
                                    finished = true;
                                    break;
                                }
                            }
                            if (finished) break;
                        }
                    }

                    // Snip path so it starts exactly where the car currently is
                    int closestIndex = 0;
                    // A full scan over all points finds the one nearest the car. Distances use the
                    // lifted points, so the 0.2 height offset is included.
                    float minDstSq = float.MaxValue;
                    for (int i = 0; i < data.CurrentPathPoints.Count; i++)
                    {
                        float dSq = Unity.Mathematics.math.distancesq(currentPos, data.CurrentPathPoints[i]);
                        if (dSq < minDstSq)
                        {
                            minDstSq = dSq;
                            closestIndex = i;
                        }
                    }

                    // An index of 0 means the car is already at the start. An empty list also
                    // leaves the index at 0, so nothing is removed.
                    if (closestIndex > 0)
                    {
                        data.CurrentPathPoints.RemoveRange(0, closestIndex);
                    }

                    // Stored only after a rebuild, so the next frame's comparison uses the
                    // destination these points were built for.
                    data.CurrentDestination = trafficPath.ValueRO.DestinationWayPoint;
                }
                else
                {
                    // Even if path is cached, the car has moved along it, so we must snip the front
                    int searchRange = Unity.Mathematics.math.min(data.CurrentPathPoints.Count, 15);
                    int closestIndex = -1;
                    float minDstSq = float.MaxValue;

                    for (int i = 0; i < searchRange; i++)
                    {
                        float dSq = Unity.Mathematics.math.distancesq(currentPos, data.CurrentPathPoints[i]);
                        if (dSq < minDstSq)
                        {
                            minDstSq = dSq;
                            closestIndex = i;
                        }
                    }

                    if (closestIndex > 0)
                    {
                        data.CurrentPathPoints.RemoveRange(0, closestIndex);
                    }
                }

                // Update LineRenderer with points
                UpdateLineRenderer(data);
            }
            
            // Clean up renderers for entities that no longer have the component or are destroyed
            CleanupInactiveRenderers(activeEntities);
        }
        
        /// <summary>
        /// Copies the points into a reusable array so no new array is allocated per frame. When it
        /// is too small it grows to double the point count; for example, 300 points resizes it to
        /// 600.
        /// </summary>
        private void UpdateLineRenderer(PathRenderData data)
        {
            int pointCount = data.CurrentPathPoints.Count;
            // An empty path hides the line rather than leaving the previous frame's points
            // visible.
            if (pointCount <= 0)
            {
                data.Renderer.positionCount = 0;
                data.Renderer.enabled = false;
                return;
            }
            
            // Ensure render buffer is large enough
            if (data.RenderBuffer.Length < pointCount)
            {
                System.Array.Resize(ref data.RenderBuffer, pointCount * 2);
            }
            
            // Copy points to buffer
            for (int i = 0; i < pointCount; i++)
            {
                data.RenderBuffer[i] = data.CurrentPathPoints[i];
            }
            
            // Update LineRenderer
            data.Renderer.positionCount = pointCount;
            // positionCount is set first, so only the first pointCount entries of the larger
            // buffer form the line.
            data.Renderer.SetPositions(data.RenderBuffer);
            data.Renderer.enabled = true;
        }
        
        /// <summary>
        /// Keys are collected into a separate list because removing from a Dictionary while
        /// enumerating it throws.
        /// </summary>
        private void CleanupInactiveRenderers(HashSet<Entity> activeEntities)
        {
            var entitiesToRemove = new List<Entity>();
            
            foreach (var kvp in _renderDataByEntity)
            {
                var entity = kvp.Key;
                var data = kvp.Value;
                
                // If entity doesn't exist or doesn't have the component this frame, clean up
                if (!EntityManager.Exists(entity) || !activeEntities.Contains(entity))
                {
                    // Unity objects compare equal to null once destroyed, so this skips a renderer
                    // that is already gone.
                    if (data.Renderer != null)
                    {
                        data.Renderer.enabled = false;
                        UnityEngine.Object.Destroy(data.Renderer.gameObject);
                    }
                    entitiesToRemove.Add(entity);
                }
            }
            
            // Remove from dictionary
            foreach (var entity in entitiesToRemove)
            {
                _renderDataByEntity.Remove(entity);
            }
        }
        
        /// <summary>
        /// OnStopRunning also runs when the RequireForUpdate conditions stop holding, such as when
        /// the last ShowPathTag is removed. All lines are destroyed then, and they are recreated
        /// lazily when the system runs again.
        /// </summary>
        protected override void OnStopRunning()
        {
            base.OnStopRunning();
            
            // Clean up all renderers
            foreach (var kvp in _renderDataByEntity)
            {
                if (kvp.Value.Renderer != null)
                {
                    UnityEngine.Object.Destroy(kvp.Value.Renderer.gameObject);
                }
            }
            _renderDataByEntity.Clear();
        }
    }
}
