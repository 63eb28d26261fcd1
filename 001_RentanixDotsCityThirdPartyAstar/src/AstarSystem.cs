#if ASTAR_PATHFINDING_PROJECT
using Unity.Burst;
using Unity.Entities;
using Rentanix.DotsCity.Simulation.Road;
using Rentanix.DotsCity.Simulation.Hybrid;
using Rentanix.DotsCity.Simulation.Traffic;
using Rentanix.DotsCity.Simulation.Pedestrian;

namespace Rentanix.DotsCity.ThirdParty.Astar
{
    [UpdateInGroup(typeof(GenerateRoadGroup))]
    [UpdateBefore(typeof(AstarRoadGraphSystem))]
    [BurstCompile]
    public partial class AstarPedestrianStructuralSystem : SystemBase
    {
        private EndSimulationEntityCommandBufferSystem _ecbSystem;

        protected override void OnCreate()
        {
            base.OnCreate();
            _ecbSystem = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged<EndSimulationEntityCommandBufferSystem>();

            var pedestrianSimulationEnabled = World.GetExistingSystemManaged<AstarPedestrianManagedSystem>().Enabled;

            if (!pedestrianSimulationEnabled)
            {
                Enabled = false;
                return;
            }

            if (_DotsCityMode.AstarMode == AstarMode.Dynamically)
            {
                EntityQueryDesc entityQuery = new()
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<RegenerateAstarRoadState>() }
                };

                RequireForUpdate(GetEntityQuery(entityQuery));
                GetEntityQuery(entityQuery).ResetFilter();
            }
            else
            {
                Enabled = false;
            }
        }

        protected override void OnUpdate()
        {
            var ecb = _ecbSystem.CreateCommandBuffer();

            Entities
                .WithAll<AstarPedestrianComponent>()
                .WithAll<NewAstarPedestrianComponent>()
                .ForEach((Entity e) =>
                {
                    ecb.AddComponent<RecalculatePedestrianPath>(e);
                }).Schedule();

            _ecbSystem.AddJobHandleForProducer(Dependency);

            World.DefaultGameObjectInjectionWorld.EntityManager.RemoveComponent<RegenerateAstarRoadState>(SystemAPI.GetSingletonEntity<RegenerateAstarRoadState>());
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }

    [UpdateInGroup(typeof(GenerateRoadGroup))]
    [UpdateBefore(typeof(AstarRoadGraphSystem))]
    [BurstCompile]
    public partial class AstarTrafficStructuralSystem : SystemBase
    {
        private EndSimulationEntityCommandBufferSystem _ecbSystem;

        protected override void OnCreate()
        {
            base.OnCreate();
            _ecbSystem = World.DefaultGameObjectInjectionWorld.GetOrCreateSystemManaged<EndSimulationEntityCommandBufferSystem>();

            var trafficSimulationEnabled = World.GetExistingSystemManaged<AstarTrafficManagedSystem>().Enabled;

            if (!trafficSimulationEnabled)
            {
                Enabled = false;
                return;
            }

            if (_DotsCityMode.AstarMode == AstarMode.Dynamically)
            {
                EntityQueryDesc entityQuery = new()
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<RegenerateAstarRoadState>() }
                };

                RequireForUpdate(GetEntityQuery(entityQuery));
                GetEntityQuery(entityQuery).ResetFilter();
            }
            else
            {
                Enabled = false;
            }
        }

        protected override void OnUpdate()
        {
            var ecb = _ecbSystem.CreateCommandBuffer();

            Entities
                .WithAll<AstarCarComponent>()
                .WithAll<NewAstarCarComponent>()
                .WithStructuralChanges()
                .ForEach((Entity e) =>
                {
                    {
                        ecb.AddComponent<RecalculateTrafficPath>(e);
                    }
                }).Run();
        }
    }

    [UpdateAfter(typeof(GenerateRoadGroup))]
    [UpdateBefore(typeof(AstarPedestrianRecalculateSystem))]
    [UpdateBefore(typeof(AstarTrafficRecalculateSystem))]
    [UpdateBefore(typeof(AstarRoadGraphSystem))]
    [BurstCompile]
    public partial class AstarUpdateStateEventSystem : SystemBase
    {
        protected override void OnCreate()
        {
            base.OnCreate();

            if (_DotsCityMode.AstarMode == AstarMode.Dynamically)
            {
                EntityQueryDesc entityQuery = new()
                {
                    All = new ComponentType[] { ComponentType.ReadOnly<UpdateAstarStateEvent>() },
                };

                RequireForUpdate(GetEntityQuery(entityQuery));
                GetEntityQuery(entityQuery).ResetFilter();
            }
            else
            {
                Enabled = false;
            }
        }

        protected override void OnUpdate()
        {
            var regenerateAstarRoadSingleton = World.DefaultGameObjectInjectionWorld.EntityManager.CreateEntity();

            World.DefaultGameObjectInjectionWorld.EntityManager.AddComponent<RegenerateAstarRoadState>(regenerateAstarRoadSingleton);

            World.DefaultGameObjectInjectionWorld.EntityManager.RemoveComponent<UpdateAstarStateEvent>(SystemAPI.GetSingletonEntity<UpdateAstarStateEvent>());
        }
    }
}
#endif
