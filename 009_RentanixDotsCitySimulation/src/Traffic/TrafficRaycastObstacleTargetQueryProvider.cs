/*
 * Builds the entity query for extra raycast obstacle targets, but only in Hybrid detection mode.
 * Targets must have LocalToWorld plus at least one target tag, and the out flag reports whether a
 * real query was returned.
 */
namespace Rentanix.DotsCity.Simulation.Traffic
{
    using System.Runtime.CompilerServices;
    using Unity.Collections;
    using Unity.Entities;
    using Unity.Transforms;

    public static class TrafficRaycastObstacleTargetQueryProvider
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static EntityQuery GetTargetQuery(EntityManager entityManager,
            in TrafficGeneralSettingsReference trafficGeneralSettingsReference,
            DetectObstacleMode trafficDetectObstacleMode, out bool hasCustomTargets)
        {
            // The flag stays false and a default query is returned unless the Hybrid branch sets
            // createQuery.
            hasCustomTargets = false;
            EntityQueryBuilder builder = default;

            bool createQuery = false;

            switch (trafficDetectObstacleMode)
            {
                case DetectObstacleMode.Hybrid:

                    // With avoidance support, only custom-tagged entities match; without it,
                    // entities carrying TrafficCollidedTag match too, since WithAny accepts either
                    // tag.
                    if (trafficGeneralSettingsReference.Config.Value.AvoidanceSupport)
                    {
                        createQuery = true;
                        builder = new EntityQueryBuilder(Allocator.Temp).WithAny<TrafficCustomRaycastTargetTag>().WithAll<LocalToWorld>();
                    }
                    else
                    {
                        createQuery = true;
                        builder = new EntityQueryBuilder(Allocator.Temp).WithAny<TrafficCustomRaycastTargetTag, TrafficCollidedTag>().WithAll<LocalToWorld>();
                    }

                    break;

                // RaycastOnly and any unlisted mode build no query.
                case DetectObstacleMode.RaycastOnly:
                default:
                    break;
            }

            if (createQuery)
            {
                hasCustomTargets = true;
                return entityManager.CreateEntityQuery(builder);
            }


            return default;
        }
    }
}
