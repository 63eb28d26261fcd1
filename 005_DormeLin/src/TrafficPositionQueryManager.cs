/*
 * Keeps a uniform grid over x and z, made of 10-unit cells, that maps cells to entities, plus a
 * reverse map of each entity's current cell, and uses it to detect vehicles entering circular
 * zones. Callers feed positions through UpdateEntity. UpdateZoneWatchers then scans only the cells
 * around each zone, queues enter events and drops entities that left. FlushPendingEnterCallbacks
 * later runs the queued OnEnter handlers. The native maps live in one static instance that is
 * built on load and disposed on quit or subsystem reset.
 */
using System;
using System.Collections.Generic;
using Rentanix.DotsCity.ThirdParty.DormeLin.Traffic.Component;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public class TrafficPositionQueryManager
{
    public static TrafficPositionQueryManager instance;

    /// <summary>
    /// Both PositionToCell and the search range in UpdateZoneWatchers depend on this cell size.
    /// </summary>
    public const float CellSize = 10f;

    /// <summary>
    /// One cell key holds many entities, and removal targets the exact cell and entity pair.
    /// </summary>
    private NativeParallelMultiHashMap<int2, Entity> _grid;
    /// <summary>
    /// Reverse index that UpdateEntity uses to find the cell an entity must leave when it moves.
    /// </summary>
    private NativeHashMap<Entity, int2> _entityToCell;

    /// <summary>
    /// Runs at the earliest load stage and releases any instance left in the static field, so its
    /// native memory is freed before Init allocates new maps.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void SubsystemReset()
    {
        if (instance != null)
        {
            instance.DisposeSafe();
            instance = null;
        }
    }

    [RuntimeInitializeOnLoadMethod]
    static void Init()
    {
        instance?.DisposeSafe();

        // Both maps start with capacity 10000 and use the Persistent allocator, so they outlive
        // individual frames until disposed.
        instance = new TrafficPositionQueryManager()
        {
            _grid = new NativeParallelMultiHashMap<int2, Entity>(10000, Allocator.Persistent),
            _entityToCell = new NativeHashMap<Entity, int2>(10000, Allocator.Persistent),
        };

        Application.quitting += OnQuit;
    }

    static void OnQuit()
    {
        instance?.DisposeSafe();
        instance = null;
        Application.quitting -= OnQuit;
    }

    public void Dispose()
    {
        DisposeSafe();
    }

    private void DisposeSafe()
    {
        // The IsCreated checks turn repeated disposal into a no-op, because Dispose, OnQuit and
        // SubsystemReset can each reach this method.
        if (_grid.IsCreated)
            _grid.Dispose();

        if (_entityToCell.IsCreated)
            _entityToCell.Dispose();

        _zoneWatchers.Clear();
    }

    /// <summary>
    /// Empties both maps but keeps their allocations and every registered zone watcher.
    /// </summary>
    public void Clear()
    {
        if (_grid.IsCreated)
            _grid.Clear();

        if (_entityToCell.IsCreated)
            _entityToCell.Clear();
    }

    // --- Grid plumbing ---

    readonly List<ZoneWatcher> _zoneWatchers = new();

    // Pending OnEnter callbacks detected this frame. We can't run them inline
    // because users typically call RemoveZoneWatcher (which mutates _zoneWatchers)
    // from OnEnter. Flushed at a safe point in the system.
    readonly List<(ZoneWatcher Watcher, Entity Entity)> _pendingEnterCallbacks = new();

    // Entities found inside the watcher currently being scanned; reused across watchers.
    readonly HashSet<Entity> _seenInside = new();

    public void UpdateEntity(Entity entity, float3 pos)
    {
        int2 newCell = PositionToCell(pos);

        // The stored cell is compared with the new one, and the old pair is removed only when the
        // entity has crossed into another cell.
        if (_entityToCell.IsCreated && _entityToCell.TryGetValue(entity, out int2 oldCell))
        {
            if (!oldCell.Equals(newCell))
            {
                _grid.Remove(oldCell, entity); // removes (cell,entity) pair
            }
        }

        _entityToCell[entity] = newCell;
        _grid.Add(newCell, entity);
    }

    int2 PositionToCell(float3 pos)
    {
        // Floor rather than truncation keeps negative coordinates in their own cells: position
        // (25, 0, -3) maps to cell (2, -1).
        return new int2(
            (int)math.floor(pos.x / CellSize),
            (int)math.floor(pos.z / CellSize)
        );
    }

    // --- Zone watching API ---

    public ZoneWatcher CreateZoneWatcher(float3 pos, float radius, Action<Entity> onEnter)
    {
        var zw = new ZoneWatcher
        {
            Position = pos,
            Radius = radius,
            RadiusSqr = radius * radius,
            OnEnter = onEnter
        };

        _zoneWatchers.Add(zw);
        return zw;
    }

    public void RemoveZoneWatcher(ZoneWatcher zoneWatcher)
    {
        _zoneWatchers.Remove(zoneWatcher);
        // Drop any pending callbacks for this watcher so they don't fire after removal.
        _pendingEnterCallbacks.RemoveAll(p => p.Watcher == zoneWatcher);
    }

    public void UpdateZoneWatchers(ComponentLookup<VehicleSpatialData> vehicleLookup)
    {
        for (int w = 0; w < _zoneWatchers.Count; w++)
        {
            // _seenInside is shared by all watchers, so it is cleared before collecting this
            // watcher's entities.
            var watcher = _zoneWatchers[w];
            _seenInside.Clear();

            int2 zoneCell = PositionToCell(watcher.Position);
            // A radius of 15 gives cellRange ceil(1.5) = 2, so a 5 by 5 block of cells around the
            // zone's cell is scanned.
            int cellRange = (int)math.ceil(watcher.Radius / CellSize);

            for (int dx = -cellRange; dx <= cellRange; dx++)
            {
                for (int dy = -cellRange; dy <= cellRange; dy++)
                {
                    int2 cell = zoneCell + new int2(dx, dy);

                    if (_grid.TryGetFirstValue(cell, out Entity e, out var it))
                    {
                        do
                        {
                            // Inside a do-while, continue jumps to the TryGetNextValue condition,
                            // so entities without VehicleSpatialData are skipped without ending
                            // the cell scan.
                            if (!vehicleLookup.HasComponent(e))
                                continue;

                            var pos = vehicleLookup[e].Position;

                            // The squared comparison avoids a square root, and a vehicle exactly
                            // on the radius counts as inside.
                            bool inside = math.distancesq(pos, watcher.Position) <= watcher.RadiusSqr;

                            if (inside)
                                _seenInside.Add(e);

                            // Only an outside-to-inside transition queues an event, so an entity
                            // that stays inside fires OnEnter once.
                            if (inside && !watcher.Inside.Contains(e))
                            {
                                watcher.Inside.Add(e);
                                _pendingEnterCallbacks.Add((watcher, e));
                            }
                            else if (!inside && watcher.Inside.Contains(e))
                            {
                                watcher.Inside.Remove(e);
                            }
                        }
                        while (_grid.TryGetNextValue(out e, ref it));
                    }
                }
            }

            // Entities no longer found inside this tick (moved away or despawned) leave the zone.
            watcher.Inside.IntersectWith(_seenInside);
        }
    }

    // Invoked from a safe place before iterating zones, so user callbacks
    // (e.g. RemoveZoneWatcher) can safely mutate _zoneWatchers without
    // breaking the iteration.
    public void FlushPendingEnterCallbacks()
    {
        if (_pendingEnterCallbacks.Count == 0)
            return;

        // Copying and clearing before invoking lets a handler call RemoveZoneWatcher, which edits
        // the pending list, without disturbing this loop.
        var snapshot = new (ZoneWatcher Watcher, Entity Entity)[_pendingEnterCallbacks.Count];
        _pendingEnterCallbacks.CopyTo(snapshot);
        _pendingEnterCallbacks.Clear();

        foreach (var (watcher, entity) in snapshot)
        {
            // Skip watchers that were removed since the detection.
            if (!_zoneWatchers.Contains(watcher))
                continue;

            // An exception from one handler is logged, and the remaining callbacks still run.
            try
            {
                watcher.OnEnter?.Invoke(entity);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}

/// <summary>
/// RadiusSqr is only computed in CreateZoneWatcher, so the distance test uses the value set there,
/// and Inside holds the entities currently counted within the zone.
/// </summary>
public class ZoneWatcher
{
    public float3 Position;
    public float Radius;
    public float RadiusSqr;

    public Action<Entity> OnEnter;

    public HashSet<Entity> Inside = new();
}
