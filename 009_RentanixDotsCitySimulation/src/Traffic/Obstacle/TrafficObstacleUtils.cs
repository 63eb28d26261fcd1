using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Rentanix.DotsCity.Simulation.Traffic.Obstacle
{
    public static class TrafficObstacleUtils
    {
        public struct ObstacleResult
        {
            public bool HasObstacle;
            public Entity ObstacleEntity;
            public ObstacleType ObstacleType;
        }

        /// <summary>
        /// The nearest other car on the path that is too close to a car distanceToEnd from the path
        /// end: ahead of it (checkAhead) or behind it (checkBehind), closer than requiredMinDistance,
        /// or MaxDistanceToObstacle when that is not positive; withHeadway adds a second of the other
        /// car's speed to the distance behind, stoppedOnly counts only cars standing still. The car
        /// ahead sets the approach to its speed. Only this path is searched (searchDepth 1).
        /// </summary>
        public static ObstacleResult CheckPathForObstacle(NativeParallelMultiHashMap<int, CarHashData> carHashMap, BlobAssetReference<TrafficObstacleConfig> config,
            Entity self, int path, float3 position, float3 forward, bool stoppedOnly, ref ApproachData approachData, float distanceToEnd, float requiredMinDistance,
            bool checkBehind, bool withHeadway, bool checkAhead, int searchDepth, bool ignoreSameHeading)
        {
            var result = new ObstacleResult();
            var limit = requiredMinDistance > 0 ? requiredMinDistance : config.Value.MaxDistanceToObstacle;
            var nearest = float.MaxValue;

            if (!carHashMap.TryGetFirstValue(path, out var car, out var iterator))
            {
                return result;
            }

            do
            {
                if (car.Entity == self || (stoppedOnly && math.abs(car.Speed) > 0.1f) || (ignoreSameHeading && math.dot(car.Forward, forward) > 0.9f))
                {
                    continue;
                }

                var gap = distanceToEnd - car.DistanceToEnd;
                var ahead = gap >= 0;

                if ((ahead && !checkAhead) || (!ahead && !checkBehind))
                {
                    continue;
                }

                var distance = math.abs(gap);
                var carLimit = !ahead && withHeadway ? limit + math.abs(car.Speed) : limit;

                if (distance < carLimit && distance < nearest)
                {
                    nearest = distance;
                    result.HasObstacle = true;
                    result.ObstacleEntity = car.Entity;
                    result.ObstacleType = ObstacleType.DefaultPath;

                    if (ahead)
                    {
                        approachData.ApproachType = ApproachType.Default;
                        approachData.Speed = car.Speed;
                    }
                }
            }
            while (carHashMap.TryGetNextValue(out car, ref iterator));

            return result;
        }
    }
}
