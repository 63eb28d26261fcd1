// Stand-in for the Unity player: the --car-route run, a game script sending the first car to a
// road point through the scene's TrafficCustomPathService and printing its route and statuses.
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace DotsCity.Player
{
    public sealed class CarRouteRun
    {
        private readonly TextWriter output;
        private readonly World world;
        private readonly float3 target;
        private readonly TrafficCustomPathService service;
        private Entity car = Entity.Null;

        public CarRouteRun(TextWriter output, World world, float3 target)
        {
            this.output = output;
            this.world = world;
            this.target = target;
            service = CityPlayer.AddInactive<TrafficCustomPathService>("Traffic Custom Path Service", null);
            service.OnStatusUpdated += OnStatusUpdated;
        }

        /// <summary>Once the cars are out, the first of them is sent to the road point nearest the target.</summary>
        public void Frame()
        {
            if (car != Entity.Null)
            {
                return;
            }

            var cars = world.EntityManager.CreateEntityQuery(typeof(TrafficTag)).ToEntityArray(Allocator.Temp);
            if (cars.Length == 0)
            {
                return;
            }

            car = cars.ToArray().OrderBy(c => c.Index).First();
            output.WriteLine($"[frame {Time.frameCount}] car {car.Index} sent to the road point nearest {(Vector3)target}");
            service.SetFollowPath(car, target);
        }

        private void OnStatusUpdated(Entity entity, PathStatus status)
        {
            output.WriteLine($"[frame {Time.frameCount}] car {entity.Index} route: {status}");

            if (status == PathStatus.Found)
            {
                var route = service.GetPathBuffer(entity).AsNativeArray().ToArray();
                output.WriteLine("  route: " + string.Join(" -> ", route.Select(node => node.PathKey < 0 ? $"end {(Vector3)node.Position}" : $"path {node.PathKey}{(node.IsChangeLaneNode ? " (lane change)" : "")} from {(Vector3)node.Position}")));
                service.StartPath(entity);
            }
        }
    }
}
