// Stand-in for the Unity player: the game's vehicle orders for MapPathfindingManager (--vehicles),
// read from a file, with the API's callbacks, positions and speeds printed.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.ThirdParty.DormeLin;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace DotsCity.Player
{
    public sealed class GameVehiclesRun
    {
        private readonly TextWriter output;
        private readonly MapPathfindingManager manager;
        private readonly List<(int frame, string[] words, System.Func<string> run)> orders = new List<(int, string[], System.Func<string>)>();
        private readonly Dictionary<int, Transform> vehicles = new Dictionary<int, Transform>();
        private readonly Dictionary<int, Unity.Entities.Entity> cars = new Dictionary<int, Unity.Entities.Entity>();
        private bool initialized;

        public GameVehiclesRun(TextWriter output, string file)
        {
            this.output = output;

            foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var words = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                orders.Add(PlayerOptions.ParseLine(line, () => (int.Parse(words[0], CultureInfo.InvariantCulture), words.Skip(1).ToArray(), Order(words.Skip(1).ToArray()))));
            }

            CityPlayer.AddInactive<MaterialRegistry>("Material Registry", registry => registry.transparentMaterial = new Material());
            var service = Object.FindObjectOfType<TrafficCustomPathService>() ?? CityPlayer.AddInactive<TrafficCustomPathService>("Traffic Custom Path Service", null);
            manager = CityPlayer.AddInactive<MapPathfindingManager>("Map Pathfinding Manager", m => m.trafficCustomPathService = service);
            manager.OnVehicleEntityCreated += (entity, id) =>
            {
                cars[id] = entity;
                output.WriteLine($"[frame {Time.frameCount}] vehicle {id} created as car {entity.Index}");
            };
            manager.OnDestinationNearlyReached += id => output.WriteLine($"[frame {Time.frameCount}] vehicle {id} nearly at its destination");
            manager.OnDestinationReached += id => output.WriteLine($"[frame {Time.frameCount}] vehicle {id} reached its destination");
            manager.OnVehicleEntityDestroyed += id => output.WriteLine($"[frame {Time.frameCount}] vehicle {id} destroyed");
        }

        /// <summary>Init once the roads and the first cars exist, then each order whose frame has come.</summary>
        public void Frame()
        {
            if (!initialized && manager.IsLoaded)
            {
                manager.Init();
                initialized = true;
                output.WriteLine($"[frame {Time.frameCount}] map pathfinding manager initialized");
            }

            if (!initialized)
            {
                return;
            }

            foreach (var order in orders.Where(o => o.frame <= Time.frameCount).ToList())
            {
                orders.Remove(order);
                var result = order.run();
                output.WriteLine($"[frame {Time.frameCount}] {string.Join(" ", order.words)}{(result.Length > 0 ? " -> " + result : "")}");
            }
        }

        /// <summary>The order of a line, its points read now (a malformed line is refused before the run), run at its frame.</summary>
        private System.Func<string> Order(string[] words)
        {
            var id = words.Length > 1 && int.TryParse(words[1], out var number) ? number : 0;
            // exit ID X,Y,Z SPEED: one point, then the speed.
            var points = words.Skip(words[0] == "reach" ? 1 : 2).Take(words[0] == "exit" ? 1 : words.Length).Select(word => (float3)RoadScene.Point(word)).ToList();
            var center = new Vector3(0, 0.75f, 0);
            var size = new Vector3(2, 1.5f, 4.5f);

            switch (words[0])
            {
                case "spawn":
                    var (from, to) = (points[0], points[1]);
                    return () => $"{manager.SpawnVehicleAndDriveToPosition(from, to, id, Vehicle(id), center, size)}";
                case "spawn-to-base":
                    var (start, bases) = (points[0], points.Skip(1).Select(p => (Vector3)p).ToList());
                    return () => $"{manager.SpawnVehicleAndDriveToBase(start, bases, id, Vehicle(id), center, size)}";
                case "early":
                    var (entrance, target) = (points[0], points[1]);
                    return () => $"{manager.BeginEarlySpawn(id, new List<Vector3> { entrance }, target, Vehicle(id), center, size)}";
                case "exit":
                    var (exit, speed) = (points[0], float.Parse(words[3], CultureInfo.InvariantCulture));
                    return () => $"{manager.TryActivateEarlySpawn(id, exit, Quaternion.identity, speed)}";
                case "move":
                    var destination = points[0];
                    return () => $"{manager.MoveVehicle(id, destination)}";
                case "move-to-base":
                    var baseList = points.Select(p => (Vector3)p).ToList();
                    return () => $"{manager.MoveVehicleToBase(id, baseList)}";
                case "destroy":
                    return () => { manager.DestroyVehicle(id); return ""; };
                case "rights":
                    return () => { manager.EnableSpecialDrivingRights(id); return ""; };
                case "show-path":
                    return () => { manager.ShowPath(id); return ""; };
                case "hide-path":
                    return () => { manager.HidePath(id); return ""; };
                case "reach":
                    var (here, there) = (points[0], points[1]);
                    return () =>
                    {
                        var reachability = manager.GetRoadNetworkReachability(there);
                        manager.TryGetNearestPathIndex(there, out var path);
                        return $"{(Vector3)here} -> {(Vector3)there}: can be reached {manager.CanBeReached(here, there)}, road nearby {manager.HasRoadNearby(there)}, nearest path {path}, "
                            + $"{reachability.ReachableFromHere} of {reachability.TotalNodes} paths reachable from there, {reachability.CanReachHere} reach it";
                    };
                case "reset":
                    return () => { manager.ResetRoadNetwork(new NativeHashSet<Unity.Entities.Entity>(0, Allocator.Persistent)); return ""; };
                default:
                    throw new System.FormatException($"no order '{words[0]}'");
            }
        }

        public void Print()
        {
            foreach (var (id, transform) in vehicles)
            {
                var line = cars.TryGetValue(id, out var car) ? GameObject.Find($"SelectedPathRenderer_{car.Index}_{car.Version}")?.GetComponent<LineRenderer>() : null;
                output.WriteLine($"  vehicle {id}: {(manager.IsVehicleOnMapOrIsSpawningOnMap(id) ? $"at {manager.GetVehiclePosition(id)} {manager.GetVehicleSpeedKmh(id):0} km/h, its object at {transform.position}" : "not on the map")}"
                    + (line != null && line.enabled ? $", route line of {line.positionCount} points" : ""));
            }
        }

        private Transform Vehicle(int id)
        {
            if (!vehicles.TryGetValue(id, out var transform))
            {
                var gameObject = new GameObject($"Vehicle {id}");
                gameObject.SetActive(false);
                vehicles[id] = transform = gameObject.transform;
            }

            return transform;
        }
    }
}
