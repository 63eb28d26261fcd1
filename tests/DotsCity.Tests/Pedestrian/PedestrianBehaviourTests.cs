/*
 * Checks the pedestrian behaviour systems. Covered are prefab conversion and baking, hybrid shapes
 * and skins in view, hit reactions and ragdolls, antistuck, benches, talk areas, trigger areas,
 * spawn areas, and taking a pedestrian out of the simulation. Most tests build a city with
 * City(n), run 60 frames so pedestrians spawn, then set data or enable a tag on one pedestrian and
 * step a few frames to watch the systems react. HitRecorder and Hybrid give a pedestrian a
 * GameObject so that hit and death calls can be observed. PlaceNodes adds nodes from
 * space-separated text lines.
 */
using System;
using System.Collections.Generic;
using DotsCity.Player;
using System.Linq;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Npc;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.Authoring;
using Unity.Scenes;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using AnimationState = Rentanix.DotsCity.Simulation.Pedestrian.AnimationState;
using Rentanix.Gameplay.Road;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using Xunit;
using static DotsCity.Tests.Pedestrian.PedestrianTests;

namespace DotsCity.Tests.Pedestrian
{
    public class PedestrianBehaviourTests
    {
        /// <summary>A pedestrian's GameObject that records the hit reactions and death effects it is asked for.</summary>
        private class HitRecorder : MonoBehaviour, INpcHitReaction
        {
            public readonly List<float3> Hits = new List<float3>();
            public readonly List<float3> Deaths = new List<float3>();

            /// <summary>
            /// Each hit is stored as position plus direction, so one assert checks both: a hit at
            /// (1,0,0) toward (0,0,1) is recorded as (1,0,1).
            /// </summary>
            public void HandleHitReaction(float3 hitPosition, float3 hitDirection) => Hits.Add(hitPosition + hitDirection);

            public void ActivateDeathEffect(float3 forceDirection) => Deaths.Add(forceDirection);
        }

        /// <summary>Gives the pedestrian a GameObject as a hybrid skin load does: its entity ref and its Transform on the entity.</summary>
        private static GameObject Hybrid(CityWorld city, Entity pedestrian)
        {
            var gameObject = new GameObject("Pedestrian skin");
            // The ref ties the GameObject to the entity. The Transform is added as a component
            // object, so GetComponentObject<Transform> on the entity can find it.
            gameObject.AddComponent<NpcHybridEntityRef>().Initialize(pedestrian, city.EntityManager);
            city.EntityManager.AddComponentObject(pedestrian, gameObject.transform);
            return gameObject;
        }

        [Fact]
        public void ThePedestrianPrefabIsConvertedWithTheComponentsOfItsSettingsAndSkinType()
        {
            // The initializer spawns no pedestrians, so the world holds only the converted prefab.
            // After two frames, the prefab is read from the first slot of the container singleton.
            Entity Prefab(CityWorld city, NpcSkinType skin, NpcRigType rig, bool triggers)
            {
                CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
                {
                    p.MinPedestrianCount = 0;
                    RoadScene.SetField(p, "skinType", skin);
                    RoadScene.SetField(p, "rigType", rig);
                    RoadScene.SetField(p, "triggerSupport", triggers);
                });
                CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
                city.Frames(2);
                var container = city.EntityManager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>();
                return container[0].PrefabEntity;
            }

            using (var city = new CityWorld())
            {
                var manager = city.EntityManager;
                // HybridLegacy with RigShowOnlyInView and trigger support gives the prefab a
                // disabled HasSkinTag and a TriggerConsumerTag, but no HybridShapeTag. The default
                // collider radius is 0.3 and the walking value is 1.4.
                var prefab = Prefab(city, NpcSkinType.RigShowOnlyInView, NpcRigType.HybridLegacy, true);

                Assert.True(manager.HasComponent<Prefab>(prefab));
                Assert.Equal(0.3f, manager.GetComponentData<CircleColliderComponent>(prefab).Radius);
                Assert.Equal(1.4f, manager.GetComponentData<PedestrianMovementSettings>(prefab).WalkingValue);
                Assert.True(manager.HasComponent<DestinationComponent>(prefab) && manager.HasComponent<NextStateComponent>(prefab) && manager.HasComponent<HealthComponent>(prefab));
                Assert.True(manager.IsComponentEnabled<AliveTag>(prefab));
                Assert.False(manager.IsComponentEnabled<PooledEventTag>(prefab));
                Assert.False(manager.IsComponentEnabled<IdleTag>(prefab));
                Assert.False(manager.IsComponentEnabled<HasSkinTag>(prefab));
                Assert.False(manager.IsComponentEnabled<SeatAchievedTargetTag>(prefab));
                Assert.True(manager.HasComponent<TriggerConsumerTag>(prefab));
                Assert.False(manager.HasComponent<HybridShapeTag>(prefab));
            }

            using (var city = new CityWorld())
            {
                var manager = city.EntityManager;
                // NoSkin leaves HasSkinTag off the prefab entirely, and turning triggers off
                // leaves out TriggerConsumerTag. HybridShapeGPU adds HybridShapeTag, disabled, and
                // marks the prefab as a pure entity.
                var prefab = Prefab(city, NpcSkinType.NoSkin, NpcRigType.HybridShapeGPU, false);

                Assert.False(manager.HasComponent<HasSkinTag>(prefab));
                Assert.False(manager.HasComponent<TriggerConsumerTag>(prefab));
                Assert.False(manager.IsComponentEnabled<HybridShapeTag>(prefab));
                Assert.Equal(EntityWorldType.PureEntity, manager.GetSharedComponent<WorldEntitySharedType>(prefab).EntityWorldType);
            }
        }

        [Fact]
        public void PedestrianPrefabsOfTheSubSceneAreBakedWithTheirComponentsAndTriggerNodeSupportAndSpawned()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            var prefab = new GameObject("Pedestrian Prefab");
            prefab.AddComponent<PedestrianAuthoring>();
            var prefabData = ScriptableObject.CreateInstance<PedestrianPrefabEntityData>();
            // A single authoring prefab is registered under the "City" key; its baked entity is
            // read back from the container below.
            RoadScene.SetField(prefabData, "pedestrianEntityPrefabData", new PedestrianPrefabEntityData.PedestrianEntityPrefabDataDictionary { ["City"] = new PedestrianPrefabEntityData.PrefabList { List = { prefab.GetComponent<PedestrianAuthoring>() } } });
            CityWorld.Add<SubScene>("EntitySubScene", subScene =>
            {
                new GameObject("General Settings").AddComponent<Rentanix.DotsCity.Simulation.Config.CommonGeneralSettingsAuthoring>().transform.SetParent(subScene.Content, false);
                var triggerNodes = new GameObject("Trigger Node Config").AddComponent<Rentanix.DotsCity.Events.Authoring.TriggerNodeConfigAuthoring>();
                // Activated trigger nodes give the baked prefab a TriggerConsumerTag with a
                // disabled TriggerNodeTag. invokeSpawnEvent results in a SpawnEventTag that is
                // disabled on the prefab.
                RoadScene.SetField(triggerNodes, "isActivated", true);
                triggerNodes.transform.SetParent(subScene.Content, false);
                var settings = new GameObject("Pedestrian Settings").AddComponent<PedestrianSettingsAuthoring>();
                RoadScene.SetField(settings, "prefabData", prefabData);
                RoadScene.SetField(settings, "invokeSpawnEvent", true);
                settings.transform.SetParent(subScene.Content, false);
            });
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p => p.MinPedestrianCount = 3);
            CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(Road.RoadGenerationTests.City());
            city.Frames(60);

            var baked = manager.CreateEntityQuery(typeof(PedestrianEntityPrefabContainer)).GetSingletonBuffer<PedestrianEntityPrefabContainer>()[0].PrefabEntity;
            Assert.True(manager.HasComponent<Prefab>(baked));
            // The baking-only tags are gone from the baked prefab.
            Assert.False(manager.HasComponent<Rentanix.DotsCity.Simulation.Pedestrian.Components.Data.BakingTag>(baked));
            Assert.False(manager.HasComponent<PedestrianEntityEditorBakingTag>(baked));
            Assert.True(manager.HasComponent<DestinationComponent>(baked) && manager.HasComponent<TriggerConsumerTag>(baked));
            Assert.False(manager.IsComponentEnabled<Rentanix.DotsCity.Events.TriggerNodeTag>(baked));
            Assert.False(manager.IsComponentEnabled<SpawnEventTag>(baked));
            Assert.False(manager.HasComponent<PostReachEventTag>(baked));
            // Three pedestrians spawn, matching MinPedestrianCount, and each keeps the default
            // radius of 0.3.
            Assert.Equal(3, All<PedestrianMovementSettings>(city).Length);
            Assert.All(All<PedestrianMovementSettings>(city), p => Assert.Equal(0.3f, Get<CircleColliderComponent>(city, p).Radius));
        }

        [Fact]
        public void HybridShapesLoadForPedestriansInViewFollowThemTakeTheirHitsAndUnloadOutOfView()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            var template = new GameObject("Pedestrian Shape");
            template.AddComponent<NpcHybridEntityRef>();
            template.AddComponent<HitRecorder>();
            // The template starts inactive. The shape the test finds on the pedestrian is expected
            // active in view and inactive again after it unloads.
            template.SetActive(false);
            var factory = CityWorld.Add<HybridShapeFactory>("Hybrid Shapes", f => RoadScene.SetField(f, "prefab", template));
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                p.MinPedestrianCount = 1;
                RoadScene.SetField(p, "rigType", NpcRigType.HybridShapeGPU);
                RoadScene.SetField(p, "hybridShapeFactory", factory);
            });
            CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(Road.RoadGenerationTests.City());
            city.Frames(60);

            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            Assert.True(manager.IsComponentEnabled<HybridShapeTag>(pedestrian));
            var shape = manager.GetComponentObject<Transform>(pedestrian).gameObject;
            Assert.Equal(pedestrian, shape.GetComponent<NpcHybridEntityRef>().RelatedEntity);
            Assert.True(shape.activeSelf);
            city.Frames(10);
            // After ten frames, the shape must be within 0.1 of the entity's position.
            Assert.True(Vector3.Distance(shape.transform.position, Get<LocalTransform>(city, pedestrian).Position) < 0.1f);

            // Setting the hit data and enabling ProcessHitReactionTag delivers exactly one hit to
            // the shape's INpcHitReaction.
            manager.SetComponentData(pedestrian, new HealthComponent { HitPosition = new float3(1, 0, 0), HitDirection = new float3(0, 0, 1) });
            manager.SetComponentEnabled<ProcessHitReactionTag>(pedestrian, true);
            city.Frames(2);
            Assert.Equal(new[] { new float3(1, 0, 1) }, shape.GetComponent<HitRecorder>().Hits);

            // Disabling InViewOfCameraTag takes the pedestrian out of view. Two frames then remove
            // the shape's Transform from the entity and deactivate the shape.
            manager.SetComponentEnabled<InViewOfCameraTag>(pedestrian, false);
            city.Frames(2);
            Assert.False(manager.IsComponentEnabled<HybridShapeTag>(pedestrian));
            Assert.False(manager.HasComponent<Transform>(pedestrian));
            Assert.False(shape.activeSelf);
        }

        [Fact]
        public void HybridSkinsLoadInViewTheirAnimatorsFollowMovementAndCustomStatesAndTheyUnloadOutOfView()
        {
            using var city = new CityWorld();
            var manager = city.EntityManager;
            var template = new GameObject("Pedestrian Skin");
            template.AddComponent<PedestrianEntityRef>();
            template.AddComponent<Animator>();
            template.SetActive(false);
            var factory = CityWorld.Add<Rentanix.DotsCity.Simulation.Factory.Pedestrian.PedestrianSkinFactory>("Skins", f => RoadScene.SetField(f, "skins", new List<GameObject> { template }));
            var preset = ScriptableObject.CreateInstance<AnimatorDataPreset>();
            // Movement states map to animation states, and each animation state maps to an
            // Animator state name and layer. Talking uses layer 1, which the later asserts read
            // with GetCurrentAnimatorStateInfo(1).
            preset.MovementAnimationBinding.Add(MovementState.Idle, AnimationState.Idle);
            preset.MovementAnimationBinding.Add(MovementState.Walking, AnimationState.Walking);
            preset.LegacyAnimationData.Add(AnimationState.Idle, new LegacyAnimationData { StateName = "Idle" });
            preset.LegacyAnimationData.Add(AnimationState.Walking, new LegacyAnimationData { StateName = "Walk" });
            preset.LegacyAnimationData.Add(AnimationState.Talking, new LegacyAnimationData { StateName = "Talk", Layer = 1 });
            CityWorld.Add<PedestrianInitializer>("Pedestrians", p =>
            {
                p.MinPedestrianCount = 1;
                RoadScene.SetField(p, "pedestrianSkinFactory", factory);
                RoadScene.SetField(p, "animatorDataPreset", preset);
            });
            CityWorld.Add<Rentanix.DotsCity.Core.Bootstrap.SceneBootstrapBase>("Bootstrap");
            RoadScene.Build().generator.CreateRoads(Road.RoadGenerationTests.City());
            city.Frames(60);

            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            Assert.True(manager.IsComponentEnabled<HasSkinTag>(pedestrian));
            var animator = manager.GetComponentObject<Animator>(pedestrian);
            Assert.Equal(pedestrian, animator.GetComponent<PedestrianEntityRef>().RelatedEntity);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Walk"));
            Assert.Equal(AnimationState.Walking, Get<AnimationStateComponent>(city, pedestrian).AnimationState);

            // Switching to the Idle action moves the base layer to Idle within two frames.
            manager.SetComponentData(pedestrian, new NextStateComponent(ActionState.Idle));
            city.Frames(2);
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Idle"));

            // Requesting Talking with UpdateCustomAnimationTag plays Talk on layer 1 and saves
            // Idle as PreviousAnimationState. ExitCustomAnimationTag then returns layer 1 to Empty
            // and leaves the base layer on Idle.
            manager.SetComponentData(pedestrian, new AnimationStateComponent { NewAnimationState = AnimationState.Talking, AnimationState = AnimationState.Idle });
            manager.SetComponentEnabled<UpdateCustomAnimationTag>(pedestrian, true);
            city.Frames(1);
            Assert.True(animator.GetCurrentAnimatorStateInfo(1).IsName("Talk"));
            Assert.Equal(AnimationState.Idle, Get<AnimationStateComponent>(city, pedestrian).PreviousAnimationState);
            manager.SetComponentEnabled<ExitCustomAnimationTag>(pedestrian, true);
            city.Frames(1);
            Assert.True(animator.GetCurrentAnimatorStateInfo(1).IsName("Empty"));
            Assert.True(animator.GetCurrentAnimatorStateInfo(0).IsName("Idle"));

            // Out of view, the skin flag is disabled, the Animator is removed from the entity and
            // its GameObject is deactivated.
            manager.SetComponentEnabled<InViewOfCameraTag>(pedestrian, false);
            city.Frames(2);
            Assert.False(manager.IsComponentEnabled<HasSkinTag>(pedestrian));
            Assert.False(manager.HasComponent<Animator>(pedestrian));
            Assert.False(animator.gameObject.activeSelf);
        }

        [Fact]
        public void AHitPedestrianReactsOnceAndAKilledOneTurnsIntoARagdollOnce()
        {
            using var city = City(1);
            var manager = city.EntityManager;
            city.Frames(60);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            var recorder = Hybrid(city, pedestrian).AddComponent<HitRecorder>();

            manager.SetComponentData(pedestrian, new HealthComponent { HitPosition = new float3(1, 0, 0), HitDirection = new float3(0, 0, 1) });
            manager.SetComponentEnabled<ProcessHitReactionTag>(pedestrian, true);
            city.Frames(3);

            Assert.Equal(new[] { new float3(1, 0, 1) }, recorder.Hits);
            // The tag is switched off after one reaction, so three frames record one hit rather
            // than three.
            Assert.False(manager.IsComponentEnabled<ProcessHitReactionTag>(pedestrian));

            // The ragdoll is triggered with HasSkinTag added and enabled and
            // CopyTransformToGameObject turned on, so the asserts can show the copy switched off
            // once the ragdoll activates.
            manager.SetComponentEnabled<CopyTransformToGameObject>(pedestrian, true);
            manager.AddComponentData(pedestrian, new RagdollComponent { ForceDirection = new float3(0, 1, 0) });
            manager.AddComponent<RagdollActivateEventTag>(pedestrian);
            manager.AddComponent<HasSkinTag>(pedestrian);
            manager.SetComponentEnabled<HasSkinTag>(pedestrian, true);
            city.Frames(3);

            // Three frames produce a single death effect carrying the force direction, and the
            // component is marked Activated.
            Assert.Equal(new[] { new float3(0, 1, 0) }, recorder.Deaths);
            Assert.True(manager.GetComponentData<RagdollComponent>(pedestrian).Activated);
            Assert.False(manager.IsComponentEnabled<CopyTransformToGameObject>(pedestrian));
        }

        [Fact]
        public void AStuckPedestrianGetsAnEscapeTargetAwayFromWhatItHitAndIdlesUnlessItIsAlreadyIdle()
        {
            using var city = City(1);
            var manager = city.EntityManager;
            city.Frames(60);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            var position = Get<LocalTransform>(city, pedestrian).Position;
            // The object hit lies 1 m along +x. The escape direction should therefore point along
            // -x, and the destination should lie 3 m away in the ground plane, with y set to 0.
            manager.SetComponentData(pedestrian, new CollisionComponent { CollidablePosition = position + new float3(1, 0, 0), Position = position });
            manager.SetComponentEnabled<AntistuckActivateTag>(pedestrian, true);
            city.Frames(1);

            var escape = Get<AntistuckDestinationComponent>(city, pedestrian);
            Assert.False(manager.IsComponentEnabled<AntistuckActivateTag>(pedestrian));
            Assert.False(manager.IsComponentEnabled<AntistuckDeactivateTag>(pedestrian));
            Assert.True(math.distance(new float3(-1, 0, 0), escape.DstDirection) < 0.1f);
            Assert.True(math.abs(math.distance(new float3(position.x, 0, position.z), escape.Destination) - 3) < 0.1f);
            // The state saved before the escape is not Idle, and two frames later the pedestrian
            // idles.
            Assert.NotEqual(ActionState.Idle, escape.PreviousActionState);
            city.Frames(2);
            Assert.Equal(ActionState.Idle, Get<StateComponent>(city, pedestrian).ActionState);

            // Activating antistuck while already Idle does not start a new escape: the deactivate
            // tag is enabled and the activation timestamp stays unchanged.
            manager.SetComponentEnabled<AntistuckActivateTag>(pedestrian, true);
            city.Frames(1);
            Assert.True(manager.IsComponentEnabled<AntistuckDeactivateTag>(pedestrian));
            Assert.Equal(escape.ActivateTimestamp, Get<AntistuckDestinationComponent>(city, pedestrian).ActivateTimestamp);
        }

        /// <summary>
        /// Each line is split on spaces into one node description. Output goes to TextWriter.Null,
        /// and Place must report success.
        /// </summary>
        private static void PlaceNodes(CityWorld city, params string[] lines) =>
            Assert.True(PedestrianNodesScene.Place(System.IO.TextWriter.Null, city.World, lines.Select(l => l.Split(' ')).ToList()));

        /// <summary>The Player's hybrid–GPU rig (--ped-skins hybrid-gpu): hybrid skins with an Animator in view, GPU skins out of view.</summary>
        private static void HybridGPU(PedestrianInitializer initializer)
        {
            var (factory, preset) = PedestrianNodesScene.AddSkins();
            PedestrianScene.AddCrowdSkins();
            RoadScene.SetField(initializer, "rigType", NpcRigType.HybridAndGPU);
            RoadScene.SetField(initializer, "pedestrianSkinFactory", factory);
            RoadScene.SetField(initializer, "animatorDataPreset", preset);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void APedestrianReachingABenchSitsOnAFreeSeatForItsTimeThenGetsUpAndWalksOnWhileOneFindingItFullTurnsBack(bool hybridGPU)
        {
            using var city = City(2, setup: hybridGPU ? HybridGPU : null);
            var manager = city.EntityManager;
            city.Frames(60);
            // A road node that is not a crosswalk is chosen. The bench is placed 3 m along +x from
            // it, and its trailing 1 matches the single seat used below: capacity falls to 0 while
            // one pedestrian sits and returns to 1 afterwards.
            var roadNode = All<NodeSettingsComponent>(city).First(n => Get<NodeSettingsComponent>(city, n).NodeType != PedestrianNodeType.Crosswalk);
            var roadPosition = Get<LocalTransform>(city, roadNode).Position;
            PlaceNodes(city, FormattableString.Invariant($"bench {roadPosition.x + 3},{roadPosition.y},{roadPosition.z} 1"));
            var bench = All<NodeSeatSettingsComponent>(city).Single();
            var pedestrians = All<PedestrianMovementSettings>(city);

            // Each pedestrian is placed on the road node and sent to the bench in turn, 30 frames
            // apart. The first takes the seat and the second finds it full.
            foreach (var pedestrian in pedestrians)
            {
                manager.SetComponentData(pedestrian, LocalTransform.FromPositionRotation(roadPosition, quaternion.identity));
                manager.SetComponentData(pedestrian, new DestinationComponent { DestinationNode = bench, Value = roadPosition + new float3(3, 0, 0), PreviuosDestinationNode = roadNode, PreviousDestination = roadPosition });
                city.Frames(30);
            }

            var (sitter, other) = (pedestrians[0], pedestrians[1]);
            city.Frames(120);

            var seat = Get<SeatSlotLinkedComponent>(city, sitter);
            // With the hybrid-GPU rig, the seated pedestrian is in view and holds an Animator;
            // without that rig, it holds none.
            Assert.Equal(hybridGPU, manager.HasComponent<Animator>(sitter));
            Assert.Equal(SitState.Sitting, seat.SitState);
            Assert.Equal(ActionState.Sitting, Get<StateComponent>(city, sitter).ActionState);
            Assert.True(math.distance(roadPosition + new float3(3, 0, 0), Get<LocalTransform>(city, sitter).Position) < 0.2f);
            Assert.Equal(sitter, manager.GetBuffer<BenchSeatElement>(bench)[0].SeatedEntity);
            Assert.Equal(0, Get<NodeCapacityComponent>(city, bench).CurrentCount);
            // The pedestrian that found the bench full has no seat link and heads back to the road
            // node it came from.
            Assert.False(manager.HasComponent<SeatSlotLinkedComponent>(other));
            Assert.Equal(roadNode, Get<DestinationComponent>(city, other).DestinationNode);

            // After 600 more frames the sitter has stood up. Its seat and the bench capacity are
            // freed, and it walks toward a node other than the bench.
            city.Frames(600);

            Assert.False(manager.HasComponent<SeatSlotLinkedComponent>(sitter));
            Assert.Equal(ActionState.MovingToNextTargetPoint, Get<StateComponent>(city, sitter).ActionState);
            Assert.Equal(Entity.Null, manager.GetBuffer<BenchSeatElement>(bench)[0].SeatedEntity);
            Assert.Equal(1, Get<NodeCapacityComponent>(city, bench).CurrentCount);
            Assert.NotEqual(bench, Get<DestinationComponent>(city, sitter).DestinationNode);
        }

        [Fact]
        public void ATalkAreaSpawnsOneTalkingGroupThatSwitchesTalkAnimationsAndBreaksUpAfterItsTalkTime()
        {
            using var city = City(0);
            var manager = city.EntityManager;
            // Places one talk area at (30,0,16); the asserts expect 2 to 4 talkers, all standing
            // within 5 m of it.
            PlaceNodes(city, "talk 30,0,16 3 1 2 2 2");
            city.Frames(3);

            var area = All<TalkAreaSettingsComponent>(city).Single();
            var talkers = All<TalkComponent>(city);
            Assert.InRange(talkers.Length, 2, 4);
            Assert.True(manager.IsComponentEnabled<NodeAreaSpawnedTag>(area));
            Assert.False(manager.IsComponentEnabled<NodeAreaSpawnRequestedTag>(area));
            var roadNode = manager.GetBuffer<NodeConnectionDataElement>(area)[0].ConnectedEntity;
            var standing = talkers.Select(p => Get<LocalTransform>(city, p).Position).ToArray();
            Assert.All(talkers, p =>
            {
                Assert.True(math.distance(new float3(30, 0, 16), Get<LocalTransform>(city, p).Position) < 5);
                Assert.Equal(ActionState.Idle, Get<StateComponent>(city, p).ActionState);
                Assert.True(manager.HasComponent<TalkAreaComponent>(p) && manager.HasComponent<CustomAnimatorStateTag>(p));
                Assert.True(manager.IsComponentEnabled<UpdateCustomAnimationTag>(p));
                Assert.Equal(AnimationState.Talking, Get<AnimationStateComponent>(city, p).NewAnimationState);
            });

            // The talkers keep their positions for 60 frames. After 90 more, the group has broken
            // up and every talker has moved.
            city.Frames(60);
            Assert.Equal(standing, talkers.Select(p => Get<LocalTransform>(city, p).Position).ToArray());
            city.Frames(90);

            // The pedestrian count equals the number of talkers, so City(0) spawned no one else.
            Assert.Equal(talkers.Length, All<PedestrianMovementSettings>(city).Length);
            Assert.All(talkers, p =>
            {
                Assert.False(manager.HasComponent<TalkComponent>(p));
                Assert.False(manager.HasComponent<TalkAreaComponent>(p) || manager.HasComponent<CustomAnimatorStateTag>(p));
                Assert.Equal(ActionState.MovingToNextTargetPoint, Get<StateComponent>(city, p).ActionState);
                // Each former talker walks to the road node at index 0 of the area's connection
                // buffer.
                Assert.Equal(roadNode, Get<DestinationComponent>(city, p).DestinationNode);
            });
            Assert.All(talkers.Zip(standing), t => Assert.NotEqual(t.Second, Get<LocalTransform>(city, t.First).Position));
        }

        [Fact]
        public void APedestrianEnteringATriggerAreaIsToldSoForTheImpactDurationAndOneOutsideIsNot()
        {
            using var city = City(1);
            var manager = city.EntityManager;
            city.Frames(60);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            // A trigger placed at (500,0,500), away from the pedestrian, does not mark it.
            PlaceNodes(city, "trigger 500,0,500 3 fear");
            city.Frames(3);
            Assert.False(manager.HasComponent<HasImpactTriggerTag>(pedestrian));

            var position = Get<LocalTransform>(city, pedestrian).Position;
            // A trigger placed on the pedestrian marks it with a duration of 5 and records the
            // trigger position for scary running.
            PlaceNodes(city, FormattableString.Invariant($"trigger {position.x},{position.y},{position.z} 3 fear"));
            city.Frames(3);

            Assert.True(manager.HasComponent<HasImpactTriggerTag>(pedestrian));
            Assert.Equal(5, Get<ImpactTriggerData>(city, pedestrian).Duration);
            Assert.Equal(position, Get<ProcessScaryRunningTag>(city, pedestrian).TriggerPosition);
            // The pedestrian is still marked after 240 frames.
            city.Frames(240);
            Assert.True(manager.HasComponent<HasImpactTriggerTag>(pedestrian));
            city.Frames(60);
            Assert.False(manager.HasComponent<HasImpactTriggerTag>(pedestrian) && Get<ImpactTriggerData>(city, pedestrian).EndTime < 5.5f);
        }

        [Fact]
        public void ASpawnAreaOutOfViewMaySpawnAgainAndOneInViewStaysSpawned()
        {
            using var city = City(0);
            var manager = city.EntityManager;
            Entity Area(bool culled)
            {
                // Each area starts marked as spawned, and the enabled state of CulledEventTag
                // decides whether it counts as out of view.
                var area = manager.CreateEntity(typeof(SpawnAreaComponent), typeof(NodeAreaSpawnedTag), typeof(CulledEventTag));
                manager.SetComponentData(area, new SpawnAreaComponent { AreaType = PedestrianAreaShapeType.Circle, AreaSize = 3, MinSpawnCount = 1, MaxSpawnCount = 2 });
                manager.SetComponentEnabled<CulledEventTag>(area, culled);
                return area;
            }

            var outOfView = Area(true);
            var inView = Area(false);
            // One frame clears NodeAreaSpawnedTag only on the culled area, so that area may spawn
            // again.
            city.Frames(1);

            Assert.False(manager.IsComponentEnabled<NodeAreaSpawnedTag>(outOfView));
            Assert.True(manager.IsComponentEnabled<NodeAreaSpawnedTag>(inView));
        }

        [Fact]
        public void APedestrianTakenOutOfTheSimulationStandsAndIsPutBackWhereItsGameObjectWasLeft()
        {
            using var city = City(1);
            var manager = city.EntityManager;
            city.Frames(60);
            var pedestrian = All<PedestrianMovementSettings>(city).Single();
            var gameObject = Hybrid(city, pedestrian);
            var interactable = gameObject.AddComponent<PedestrianInteractable>();

            // Activate succeeds once and returns false on a second call. While activated, the
            // entity keeps its position through 30 frames.
            Assert.True(interactable.Activate());
            Assert.False(interactable.Activate());
            var standing = Get<LocalTransform>(city, pedestrian).Position;
            city.Frames(30);
            Assert.Equal(standing, Get<LocalTransform>(city, pedestrian).Position);

            // Deactivate copies the GameObject's position, moved 2 m along +x, back onto the
            // entity, and the pedestrian walks on from there. A second Deactivate returns false.
            gameObject.transform.position = new Vector3(standing.x + 2, standing.y, standing.z);
            Assert.True(interactable.Deactivate());
            Assert.False(interactable.Activated);
            Assert.Equal(standing + new float3(2, 0, 0), Get<LocalTransform>(city, pedestrian).Position);
            city.Frames(30);
            Assert.NotEqual(standing + new float3(2, 0, 0), Get<LocalTransform>(city, pedestrian).Position);
            Assert.False(interactable.Deactivate());
        }
    }
}
