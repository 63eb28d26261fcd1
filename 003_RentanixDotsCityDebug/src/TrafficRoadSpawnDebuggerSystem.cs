/*
 * Keeps a managed dictionary of debugger entities, each with its lane schedules and the cars it
 * has spawned. AddDebugger copies the entity's lane buffer and sets each lane's first spawn time.
 * Each frame, OnUpdate spawns at most one car per due lane through TrafficSpawnerSystem, at a
 * point on the path graph, and RemoveDebugger returns a debugger's cars. The first AddDebugger
 * also creates the cleanup system in CleanupGroup.
 */
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Traffic;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Debug
{
    /// <summary>
    /// Puts cars on the lanes of the registered road debuggers: on each lane's local path, at its
    /// normalized position, after the lane's delay and then again every delay unless it spawns
    /// once; idle cars stay where they are put. With debug shown, each car is logged. A removed
    /// debugger's cars go back to the pool.
    /// </summary>
    [UpdateInGroup(typeof(SimulationGroup))]
    public partial class TrafficRoadSpawnDebuggerSystem : SystemBase
    {
        private sealed class LaneState
        {
            public DebugRoadLaneElement Lane;
            public float NextSpawnTime;
            public bool Done;
        }

        private sealed class Debugger
        {
            public bool EnableDebug;
            public readonly List<LaneState> Lanes = new List<LaneState>();
            public readonly List<Entity> Cars = new List<Entity>();
        }

        /// <summary>
        /// Keyed by debugger entity; this state lives only in this managed system, not in ECS data.
        /// </summary>
        private readonly Dictionary<Entity, Debugger> debuggers = new Dictionary<Entity, Debugger>();

        public void AddDebugger(Entity entity, bool enableDebug)
        {
            // A second add for the same entity is ignored, which keeps its schedule and cars.
            if (debuggers.ContainsKey(entity))
            {
                return;
            }

            var debugger = new Debugger { EnableDebug = enableDebug };

            // Buffer elements are copied, so later changes to the buffer are not seen. The entity
            // must have the buffer.
            foreach (var lane in EntityManager.GetBuffer<DebugRoadLaneElement>(entity))
            {
                // Example: a debugger added at time 10 with SpawnDelay 1 has its first car due at
                // 11.
                debugger.Lanes.Add(new LaneState { Lane = lane, NextSpawnTime = (float)SystemAPI.Time.ElapsedTime + lane.SpawnDelay });
            }

            debuggers.Add(entity, debugger);

            if (World.GetExistingSystemManaged<TrafficRoadDebuggerCleanupSystem>() == null)
            {
                DefaultWorldUtils.CreateAndAddSystemManaged<TrafficRoadDebuggerCleanupSystem, CleanupGroup>(true);
            }
        }

        public void RemoveDebugger(Entity entity)
        {
            if (!debuggers.Remove(entity, out var debugger))
            {
                return;
            }

            foreach (var car in debugger.Cars)
            {
                // Cars that were destroyed or lack the tag are skipped; enabling the tag returns
                // the rest to their pool, as PoolEntityUtils does.
                if (EntityManager.Exists(car) && EntityManager.HasComponent<PooledEventTag>(car))
                {
                    EntityManager.SetComponentEnabled<PooledEventTag>(car, true);
                }
            }
        }

        protected override void OnUpdate()
        {
            var spawner = World.GetExistingSystemManaged<TrafficSpawnerSystem>();

            // Without debuggers, the spawner system or the path graph singleton, the frame is
            // skipped and due lanes keep waiting.
            if (debuggers.Count == 0 || spawner == null || !SystemAPI.TryGetSingleton<PathGraphSystem.Singleton>(out var graph))
            {
                return;
            }

            var time = (float)SystemAPI.Time.ElapsedTime;

            foreach (var pair in debuggers)
            {
                foreach (var state in pair.Value.Lanes)
                {
                    if (state.Done || time < state.NextSpawnTime)
                    {
                        continue;
                    }

                    var lane = state.Lane;
                    var connections = EntityManager.GetBuffer<PathConnectionElement>(lane.TrafficNodeEntity);
                    // A lane stops after this pass if it spawns once or if its LocalPathIndex is
                    // past the node's connections; an out-of-range index stops it without spawning
                    // a car.
                    state.Done = lane.SpawnOnce || lane.LocalPathIndex >= connections.Length;
                    // Adding the delay to the scheduled time, not the current time, keeps
                    // intervals even: due at 11 and run at 11.02, the next car is due at 12. After
                    // a long stall the lane spawns one car per frame until it catches up, and a
                    // zero delay spawns a car every frame.
                    state.NextSpawnTime += lane.SpawnDelay;

                    if (lane.LocalPathIndex >= connections.Length)
                    {
                        continue;
                    }

                    var path = connections[lane.LocalPathIndex].GlobalPathIndex;
                    var start = graph.GetStartPosition(path);
                    // The distance along the path is PathLength times NormalizedPathPosition; for
                    // example, 40 and 0.25 give 10.
                    var position = graph.GetPositionOnRoad(path, start, graph.GetPathData(path).PathLength * lane.NormalizedPathPosition, out var nodeIndex);
                    // Clamping keeps nodeIndex a valid node, so the node lookup below stays in
                    // range.
                    nodeIndex = math.min(nodeIndex, graph.GetPathData(path).NodeCount - 1);
                    // If the car sits exactly on that node the vector is zero, so the rotation
                    // falls back to the path's start-to-end direction.
                    var ahead = graph.GetPathNodeData(path, nodeIndex).Position - position;

                    var car = spawner.Spawn(new TrafficSpawnParams
                    {
                        NodeEntity = lane.TrafficNodeEntity,
                        GlobalPathIndex = path,
                        Position = position,
                        Rotation = quaternion.LookRotationSafe(math.lengthsq(ahead) > 0 ? ahead : graph.GetEndPosition(path) - start, math.up()),
                        TargetWaypointIndex = nodeIndex,
                    }, false);

                    if (lane.IdleCar)
                    {
                        EntityManager.SetComponentEnabled<TrafficIdleTag>(car, true);
                    }

                    pair.Value.Cars.Add(car);

                    if (pair.Value.EnableDebug)
                    {
                        UnityEngine.Debug.Log($"Road debugger {pair.Key.Index}: car {car.Index} on path {path} at {position}");
                    }
                }
            }
        }
    }
}
