// Stand-in for the Unity player: the public-transport part of the baked road scene (--public) and what a
// person sees of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Factory.Traffic;
using Rentanix.DotsCity.Simulation.TrafficArea;
using Rentanix.DotsCity.Simulation.TrafficArea.Authoring;
using Rentanix.DotsCity.Simulation.TrafficPublic;
using Rentanix.DotsCity.Simulation.TrafficPublic.Authoring;
using Rentanix.DotsCity.Simulation.Traffic.Authoring;
using Rentanix.DotsCity.Simulation.Train;
using Rentanix.DotsCity.Simulation.Train.Authoring;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Path = Rentanix.Gameplay.Road.Path;

namespace DotsCity.Player
{
    public static class PublicScene
    {
        private const float JoinDistance = 0.5f;
        private const int TrainModel = 1;

        /// <summary>The hull of the train's locomotive in the car pool: its rigidbody (moved by the train) and its station behaviour.</summary>
        public static void AddTrainHull(TrafficCarPoolGlobal pool)
        {
            var hull = TrafficScene.Asset("Train Hull");
            hull.AddComponent<Rigidbody>().isKinematic = true;
            RoadScene.SetField(hull.AddComponent<PhysicsHybridEntityAdapter>(), "cullPhysics", false);
            hull.AddComponent<TrainStationBehaviour>();
            pool.HullPrefabs.Add(new TrafficCarPoolGlobal.HullPrefab { EntityType = Rentanix.DotsCity.Simulation.Traffic.EntityType.HybridEntityMonoPhysics, CarModel = TrainModel, Prefab = hull });
        }

        /// <summary>
        /// Beside the baked roads under the sub-scene's content: no culling (every lane node counts as in view, so public
        /// vehicles may spawn on any), a bus line along the
        /// lanes that follow each other from the first road's lane, a tram line on rails along another
        /// lane, and a traffic area at the first crossroad, its lane nodes the enter nodes and the lane
        /// nodes of the roads leading to it the queue nodes.
        /// </summary>
        public static void BuildSubScene(Transform content)
        {
            var config = new GameObject("Public Transport Config");
            config.transform.SetParent(content, false);
            content.GetComponentsInChildren<Rentanix.DotsCity.Core.CullSystemConfigAuthoring>(true)[0].HasCull = false;

            var paths = content.GetComponentsInChildren<Path>(true).Where(p => p.WayPoints.Count > 1).ToList();
            var first = paths.First();
            var parallel = paths.FirstOrDefault(p => p != first && p.transform.parent == first.transform.parent && p.ConnectedTrafficNode == first.ConnectedTrafficNode);
            var bus = Line(content, "Bus Line", TrafficPublicType.Bus, parallel == null ? Chain(paths, first) : Chain(paths, parallel).Prepend(first).ToList());

            if (parallel != null)
            {
                // With lanes side by side the bus changes from the first lane to the one beside it, a third of the way along.
                bus.Transitions.Add(new TrafficRoute.Transition { SourcePath = first, TargetPath = parallel, SourcePoint = Vector3.Lerp(first.WayPoints[0], first.WayPoints[^1], 0.3f), TargetPoint = Vector3.Lerp(parallel.WayPoints[0], parallel.WayPoints[^1], 0.5f) });
            }
            var tramStart = paths.FirstOrDefault(p => !bus.Routes.Contains(p));

            if (tramStart != null)
            {
                Line(content, "Tram Line", TrafficPublicType.Tram, Chain(paths, tramStart));
            }

            var train = TrafficScene.Asset("Train");
            train.AddComponent<TrafficCarEntityAuthoring>().CarModel = TrainModel;
            var wagons = Enumerable.Range(1, 2).Select(i => new GameObject($"Wagon {i}")).ToList();
            wagons.ForEach(wagon => wagon.transform.SetParent(train.transform, false));
            RoadScene.SetField(train.AddComponent<TrafficParentWagonAuthoring>(), "wagons", wagons);
            TrafficScene.AddCarPrefab(content, train);
            var trainLine = Line(content, "Train Line", TrafficPublicType.Train, Chain(paths, paths[^1]));
            trainLine.VehicleModel = TrainModel;
            trainLine.MaxVehicleCount = 1;

            var crossroad = content.GetComponentsInChildren<RoadSegment>(true).FirstOrDefault(s => s.TrafficLightCrossroad.TrafficNodes.Count > 2);

            if (crossroad != null)
            {
                // Cars queue on the lanes into the crossroad (its nodes' right lanes) and enter the area on the lanes out of it (left lanes).
                var nodes = crossroad.TrafficLightCrossroad.TrafficNodes;
                var area = new GameObject("Traffic Area");
                area.transform.SetParent(content, false);
                area.transform.position = crossroad.transform.position;
                var authoring = area.AddComponent<TrafficAreaAuthoring>();
                RoadScene.SetField(authoring, "relatedSegment", crossroad);
                RoadScene.SetField(authoring, "enterNodes", nodes.ToList());
                RoadScene.SetField(authoring, "queueNodes", nodes.ToList());
                RoadScene.SetField(authoring, "maxSkipOrderCount", 2);
                RoadScene.SetField(authoring, "placeNodeTypes", new[] { TrafficAreaAuthoring.NodePlaceType.Default, TrafficAreaAuthoring.NodePlaceType.ForceLeftLane, TrafficAreaAuthoring.NodePlaceType.ForceRightLane, TrafficAreaAuthoring.NodePlaceType.Default });
            }
        }

        /// <summary>
        /// The lanes that follow each other from first: each next lane starts where the last ends,
        /// not back the way it came, until the line comes round to first or has no lane to go on; a line
        /// that does not come round to first comes back on the opposite lanes, so it closes on the road.
        /// </summary>
        private static List<Path> Chain(List<Path> paths, Path first)
        {
            var route = Out(paths, first);

            if (Vector3.Distance(route[^1].WayPoints[^1], first.WayPoints[0]) >= JoinDistance)
            {
                // The opposite lane of a lane starts by its end and ends by its start.
                route.AddRange(Enumerable.Reverse(route).Select(path => paths.Where(p => p != path)
                    .OrderBy(p => Vector3.Distance(p.WayPoints[0], path.WayPoints[^1]) + Vector3.Distance(p.WayPoints[^1], path.WayPoints[0])).First()).ToList());
            }

            return route;
        }

        private static List<Path> Out(List<Path> paths, Path first)
        {
            var route = new List<Path> { first };

            while (route.Count < paths.Count)
            {
                var last = route[^1];
                var end = last.WayPoints[^1];
                var heading = end - last.WayPoints[^2];
                var next = paths.FirstOrDefault(p => Vector3.Distance(p.WayPoints[0], end) < JoinDistance && Vector3.Dot(p.WayPoints[1] - p.WayPoints[0], heading) > 0);

                if (next == null || route.Contains(next))
                {
                    break;
                }

                route.Add(next);
            }

            return route;
        }

        private static TrafficPublicRoute Line(Transform content, string name, TrafficPublicType type, List<Path> route)
        {
            var line = new GameObject(name).AddComponent<TrafficPublicRoute>();
            line.transform.SetParent(content, false);
            line.TrafficPublicType = type;
            line.Routes = route;
            line.MaxVehicleCount = 2;
            line.PreferredIntervalDistance = 30;
            return line;
        }

        /// <summary>Each public vehicle's route node and station state, each train's speed, and each area's queue.</summary>
        public static void Print(TextWriter output, World world)
        {
            var entityManager = world.EntityManager;

            foreach (var vehicle in All<TrafficFixedRouteLinkComponent>(entityManager))
            {
                var route = entityManager.GetComponentData<TrafficFixedRouteLinkComponent>(vehicle).RouteEntity;
                var type = entityManager.GetComponentData<TrafficPublicRouteSettings>(route).TrafficPublicType;
                var station = entityManager.HasComponent<TrafficPublicIdleComponent>(vehicle) ? $"at station {entityManager.GetComponentData<TrafficPublicIdleComponent>(vehicle).NodeEntity.Index}" : "driving";
                var position = (Vector3)entityManager.GetComponentData<Unity.Transforms.LocalTransform>(vehicle).Position;
                output.WriteLine($"  {type} {vehicle.Index} route node {entityManager.GetComponentData<TrafficFixedRouteComponent>(vehicle).RouteNodeIndex} at {position} {entityManager.GetComponentData<SpeedComponent>(vehicle).Value * 3.6f:0} km/h {station}");
            }

            foreach (var train in All<TrainParentTag>(entityManager))
            {
                var speed = entityManager.HasComponent<SpeedComponent>(train) ? $"{entityManager.GetComponentData<SpeedComponent>(train).Value * 3.6f:0} km/h" : "standing";
                var cars = new[] { train }.Concat(entityManager.GetBuffer<Rentanix.DotsCity.Simulation.Traffic.TrafficWagonElement>(train).AsNativeArray().ToArray().Select(w => w.Entity));
                output.WriteLine($"  train {train.Index} {speed}, cars at {string.Join(", ", cars.Select(car => (Vector3)entityManager.GetComponentData<Unity.Transforms.LocalTransform>(car).Position))}");
            }

            foreach (var area in All<TrafficAreaComponent>(entityManager))
            {
                var queue = entityManager.GetBuffer<TrafficAreaEnterCarQueueElement>(area).AsNativeArray().ToArray().Select(car => car.TrafficEntity.Index);
                var trafficArea = entityManager.GetComponentData<TrafficAreaComponent>(area);
                output.WriteLine($"  area {area.Index} queue [{string.Join(", ", queue)}]{(trafficArea.Locked ? " locked" : "")}, {trafficArea.ActiveCurrentCarCount} cars let in");
            }
        }

        private static Entity[] All<T>(EntityManager entityManager) => entityManager.CreateEntityQuery(ComponentType.ReadOnly<T>()).ToEntityArray(Allocator.Temp).ToArray();
    }
}
