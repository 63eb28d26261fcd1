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
        private readonly List<(int frame, string[] words)> orders = new List<(int, string[])>();
        private readonly Dictionary<int, Transform> vehicles = new Dictionary<int, Transform>();
        private readonly Dictionary<int, Unity.Entities.Entity> cars = new Dictionary<int, Unity.Entities.Entity>();
        private bool initialized;

        public GameVehiclesRun(TextWriter output, string file)
        {
            this.output = output;

            foreach (var line in File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("#")))
            {
                var words = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                orders.Add((int.Parse(words[0], CultureInfo.InvariantCulture), words.Skip(1).ToArray()));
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
                Run(order.words);
            }
        }

        private void Run(string[] words)
        {
            var id = words.Length > 1 && int.TryParse(words[1], out var number) ? number : 0;
            var points = words.Skip(2).Select(Point).ToList();
            var result = "";

            switch (words[0])
            {
                case "spawn":
                    result = $"{manager.SpawnVehicleAndDriveToPosition(points[0], points[1], id, Vehicle(id), new Vector3(0, 0.75f, 0), new Vector3(2, 1.5f, 4.5f))}";
                    break;
                case "spawn-to-base":
                    result = $"{manager.SpawnVehicleAndDriveToBase(points[0], points.Skip(1).Select(p => (Vector3)p).ToList(), id, Vehicle(id), new Vector3(0, 0.75f, 0), new Vector3(2, 1.5f, 4.5f))}";
                    break;
                case "early":
                    result = $"{manager.BeginEarlySpawn(id, new List<Vector3> { points[0] }, points[1], Vehicle(id), new Vector3(0, 0.75f, 0), new Vector3(2, 1.5f, 4.5f))}";
                    break;
                case "exit":
                    result = $"{manager.TryActivateEarlySpawn(id, points[0], Quaternion.identity, float.Parse(words[3], CultureInfo.InvariantCulture))}";
                    break;
                case "move":
                    result = $"{manager.MoveVehicle(id, points[0])}";
                    break;
                case "move-to-base":
                    result = $"{manager.MoveVehicleToBase(id, points.Select(p => (Vector3)p).ToList())}";
                    break;
                case "destroy":
                    manager.DestroyVehicle(id);
                    break;
                case "rights":
                    manager.EnableSpecialDrivingRights(id);
                    break;
                case "show-path":
                    manager.ShowPath(id);
                    break;
                case "hide-path":
                    manager.HidePath(id);
                    break;
                case "reach":
                    var from = Point(words[1]);
                    var to = Point(words[2]);
                    var reachability = manager.GetRoadNetworkReachability(to);
                    manager.TryGetNearestPathIndex(to, out var path);
                    result = $"{(Vector3)from} -> {(Vector3)to}: can be reached {manager.CanBeReached(from, to)}, road nearby {manager.HasRoadNearby(to)}, nearest path {path}, "
                        + $"{reachability.ReachableFromHere} of {reachability.TotalNodes} paths reachable from there, {reachability.CanReachHere} reach it";
                    break;
                case "reset":
                    manager.ResetRoadNetwork(new NativeHashSet<Unity.Entities.Entity>(0, Allocator.Persistent));
                    break;
            }

            output.WriteLine($"[frame {Time.frameCount}] {string.Join(" ", words)}{(result.Length > 0 ? " -> " + result : "")}");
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

        private static float3 Point(string value)
        {
            var parts = value.Split(',').Select(p => float.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return new float3(parts[0], parts[1], parts[2]);
        }
    }
}
