/*
 * Reports newly spawned traffic entities to managed code. Each update clears every enabled
 * TrafficSpawnCallbackTag and raises OnSpawn for that entity, so each enabling is reported once.
 * The system is not auto-created; RegisterSystem adds it to BeginSimulationGroup.
 */
using System;
using Rentanix.DotsCity.Core;
using Unity.Burst;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine.Scripting;

namespace Rentanix.DotsCity.Simulation.Traffic
{
    [UpdateInGroup(typeof(BeginSimulationGroup), OrderFirst = true)]
    [RequireMatchingQueriesForUpdate]
    [DisableAutoTypeRegistration]
    [DisableAutoCreation]
    public partial class TrafficSpawnerCallbackSystem : SystemBase
    {
        /// <summary>
        /// The empty default handler gives Invoke a target even with no subscribers.
        /// </summary>
        public event Action<Entity> OnSpawn = _ => { };

        [Preserve]
        protected override void OnUpdate()
        {
            foreach (var (spawnedTag, entity) in SystemAPI.Query<EnabledRefRW<TrafficSpawnCallbackTag>>().WithEntityAccess())
            {
                spawnedTag.ValueRW = false;
                OnSpawn.Invoke(entity);
            }
        }

        public static TrafficSpawnerCallbackSystem RegisterSystem()
        {
            return DefaultWorldUtils.CreateAndAddSystemManaged<TrafficSpawnerCallbackSystem, BeginSimulationGroup>(true);
        }
    }
}
