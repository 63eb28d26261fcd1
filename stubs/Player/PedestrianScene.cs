// Stand-in for the Unity player: the pedestrian part of the scene and what a person sees of the pedestrians.
using System.IO;
using System.Linq;
using Rentanix.AnimationBaker;
using Rentanix.AnimationBaker.Entities;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.DotsCity.Simulation.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace DotsCity.Player
{
    public static class PedestrianScene
    {
        /// <summary>The pedestrians' GPU skins as the scene holds them: a crowd skin factory with one baked skin (its bounds and
        /// its idle, walk and run clips, a second each).</summary>
        public static void AddCrowdSkins()
        {
            var container = ScriptableObject.CreateInstance<CharacterAnimationContainer>();
            container.Skins.Add(new CharacterAnimationContainer.Skin { Bounds = new Bounds(new Vector3(0, 0.9f, 0), new Vector3(0.6f, 1.8f, 0.4f)) });
            foreach (var clip in new[] { "Idle", "Walking", "Running" })
            {
                container.Skins[0].Clips.Add(new CharacterAnimationContainer.Clip { Guid = clip, Length = 1 });
            }
            CityPlayer.AddInactive<PedestrianCrowdSkinFactory>("Pedestrian Crowd Skin Factory", f => f.CharacterAnimationContainer = container);
        }

        /// <summary>How many pedestrians walk, cross the road or wait at a crosswalk, and each one's place and state.</summary>
        public static void Print(TextWriter output, World world)
        {
            var entityManager = world.EntityManager;
            var pedestrians = entityManager.CreateEntityQuery(typeof(PedestrianMovementSettings)).ToEntityArray(Allocator.Temp).ToArray();
            var states = pedestrians.Select(p => entityManager.GetComponentData<StateComponent>(p).ActionState).ToArray();
            output.WriteLine($"  pedestrians: {pedestrians.Length}, walking {states.Count(s => s == ActionState.MovingToNextTargetPoint)}, crossing {states.Count(s => s == ActionState.CrossingTheRoad)}, waiting for green {states.Count(s => s == ActionState.WaitForGreenLight)}");

            int Count(System.Func<Entity, bool> predicate) => pedestrians.Count(predicate);
            bool Loaded<T>(Entity p) where T : unmanaged, IEnableableComponent => entityManager.IsComponentEnabled<HasSkinTag>(p) && entityManager.HasComponent<T>(p) && entityManager.IsComponentEnabled<T>(p);
            output.WriteLine($"  sitting {Count(p => entityManager.HasComponent<SeatSlotLinkedComponent>(p))}, talking {Count(p => entityManager.HasComponent<TalkComponent>(p))}, triggered {Count(p => entityManager.HasComponent<HasImpactTriggerTag>(p))}, " +
                $"hit {Count(p => entityManager.IsComponentEnabled<ProcessHitReactionTag>(p))}, ragdolls {Count(p => entityManager.HasComponent<RagdollComponent>(p) && entityManager.GetComponentData<RagdollComponent>(p).Activated)}, " +
                $"skins loaded {Count(p => entityManager.IsComponentEnabled<HasSkinTag>(p))} (GPU {Count(p => Loaded<GPUSkinTag>(p))}, hybrid {Count(p => Loaded<HybridLegacySkinTag>(p))}), hybrid shapes {Count(p => entityManager.HasComponent<HybridShapeTag>(p) && entityManager.IsComponentEnabled<HybridShapeTag>(p))}");

            foreach (var pedestrian in pedestrians)
            {
                var destination = entityManager.GetComponentData<DestinationComponent>(pedestrian);
                var talking = entityManager.HasComponent<TalkComponent>(pedestrian) ? " talking" : "";
                if (entityManager.HasComponent<SeatSlotLinkedComponent>(pedestrian)) talking += $" {entityManager.GetComponentData<SeatSlotLinkedComponent>(pedestrian).SitState} on bench {entityManager.GetComponentData<SeatSlotLinkedComponent>(pedestrian).SeatEntity.Index}";
                if (entityManager.HasComponent<LightHandlerID>(destination.DestinationLightEntity)) talking += $" at crosswalk light {entityManager.GetComponentData<LightHandlerID>(destination.DestinationLightEntity).Value} ({entityManager.GetComponentData<LightHandlerComponent>(destination.DestinationLightEntity).State})";
                output.WriteLine($"  pedestrian {pedestrian.Index} at {(Vector3)entityManager.GetComponentData<LocalTransform>(pedestrian).Position} {entityManager.GetComponentData<StateComponent>(pedestrian).ActionState}{talking} " +
                    $"animation {entityManager.GetComponentData<AnimationStateComponent>(pedestrian).AnimationState} to node {destination.DestinationNode.Index} at {(Vector3)destination.Value}");
            }
        }
    }
}
