// Stand-in for the Unity player: the special pedestrian nodes a level places beside the roads (benches, talk
// areas, idle nodes, trigger areas), as their sub-scene would load them, each joined to the nearest road node.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Simulation.Factory.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Pedestrian.State;
using Rentanix.Gameplay.Road;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

namespace DotsCity.Player
{
    public static class PedestrianNodesScene
    {
        /// <summary>How many values each kind of node takes.</summary>
        private static readonly Dictionary<string, int> ValueCounts = new Dictionary<string, int> { ["bench"] = 1, ["idle"] = 2, ["talk"] = 5, ["trigger"] = 1 };

        /// <summary>
        /// Reads one node a line: its kind, its position x,y,z and its values (see the README); blank lines and lines
        /// starting with '#' are skipped.
        /// </summary>
        public static List<string[]> Read(TextReader reader)
        {
            var lines = new List<string[]>();
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                var fields = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length > 0 && !fields[0].StartsWith("#")) lines.Add(PlayerOptions.ParseLine(line, () =>
                {
                    var count = ValueCounts[fields[0]];
                    RoadScene.Point(fields[1]);
                    var values = fields.Skip(2).Take(count).Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                    return values.Length == count ? fields : throw new System.FormatException($"a {fields[0]} node needs {count} value{(count > 1 ? "s" : "")}");
                }));
            }

            return lines;
        }

        /// <summary>
        /// The pedestrians' hybrid skin as the scene holds it: a skin factory with one pooled skin (an Animator and its
        /// entity ref) and the animator data preset of its Animator states (idle, walk, run on layer 0, talk on layer 1) and of its GPU
        /// animations (idle, walk, run, by the state's name).
        /// </summary>
        public static (PedestrianSkinFactory factory, AnimatorDataPreset preset) AddSkins()
        {
            var skin = new UnityEngine.GameObject("Pedestrian Skin");
            skin.AddComponent<PedestrianEntityRef>();
            skin.AddComponent<UnityEngine.Animator>();
            skin.SetActive(false);
            var factory = CityPlayer.AddInactive<PedestrianSkinFactory>("Pedestrian Skin Factory", f => RoadScene.SetField(f, "skins", new List<UnityEngine.GameObject> { skin }));
            var preset = UnityEngine.ScriptableObject.CreateInstance<AnimatorDataPreset>();
            preset.MovementAnimationBinding.Add(MovementState.Idle, AnimationState.Idle);
            preset.MovementAnimationBinding.Add(MovementState.Walking, AnimationState.Walking);
            preset.MovementAnimationBinding.Add(MovementState.Running, AnimationState.Running);
            preset.LegacyAnimationData.Add(AnimationState.Idle, new LegacyAnimationData { StateName = "Idle" });
            preset.LegacyAnimationData.Add(AnimationState.Walking, new LegacyAnimationData { StateName = "Walk" });
            preset.LegacyAnimationData.Add(AnimationState.Running, new LegacyAnimationData { StateName = "Run" });
            preset.LegacyAnimationData.Add(AnimationState.Talking, new LegacyAnimationData { StateName = "Talk", Layer = 1 });
            foreach (var state in new[] { AnimationState.Idle, AnimationState.Walking, AnimationState.Running })
            {
                preset.PureAnimationData.Add(state, new GPUAnimationData { AnimationGUID = state.ToString() });
            }
            return (factory, preset);
        }

        /// <summary>Places the nodes once the roads have their pedestrian nodes; false until then.</summary>
        public static bool Place(TextWriter output, World world, List<string[]> nodes)
        {
            var entityManager = world.EntityManager;
            var roadNodes = entityManager.CreateEntityQuery(typeof(NodeSettingsComponent), typeof(LocalTransform)).ToEntityArray(Allocator.Temp).ToArray();

            if (roadNodes.Length == 0)
            {
                return false;
            }

            foreach (var fields in nodes)
            {
                var position = (float3)RoadScene.Point(fields[1]);
                var values = fields.Skip(2).Select(v => float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0).ToArray();
                var node = entityManager.CreateEntity(typeof(LocalTransform), typeof(LocalToWorld), typeof(NodeConnectionDataElement));
                entityManager.SetComponentData(node, LocalTransform.FromPositionRotation(position, quaternion.identity));
                var nearest = roadNodes.OrderBy(n => math.distancesq(position, entityManager.GetComponentData<LocalTransform>(n).Position)).First();

                switch (fields[0])
                {
                    case "bench":
                        var seats = (int)values[0];
                        var facing = entityManager.GetComponentData<LocalTransform>(nearest).Position - position;
                        Walkable(entityManager, node, PedestrianNodeType.Seat, nearest);
                        entityManager.SetComponentData(node, new NodeCapacityComponent { MaxAvailableCount = seats, CurrentCount = seats });
                        entityManager.AddComponentData(node, new NodeSeatSettingsComponent
                        {
                            InitialPosition = position,
                            InitialRotation = quaternion.LookRotationSafe(new float3(facing.x, 0, facing.z), math.up()),
                            SeatsCount = seats,
                            SeatOffset = 0.6f,
                            EnterSeatOffset = 0.8f,
                        });
                        entityManager.AddBuffer<BenchSeatElement>(node).Resize(seats, NativeArrayOptions.ClearMemory);
                        break;
                    case "idle":
                        Walkable(entityManager, node, PedestrianNodeType.Idle, nearest);
                        entityManager.AddComponentData(node, new NodeIdleComponent { MinIdleTime = values[0], MaxIdleTime = values[1] });
                        break;
                    case "talk":
                        entityManager.AddComponentData(node, new SpawnAreaComponent { AreaType = PedestrianAreaShapeType.Circle, AreaSize = values[0], MinSpawnCount = (int)values[1], MaxSpawnCount = (int)values[2] });
                        entityManager.AddComponentData(node, new TalkAreaSettingsComponent { MinTalkTime = values[3], MaxTalkTime = values[4] });
                        entityManager.AddComponent<NodeTalkAreaTag>(node);
                        entityManager.AddComponent<NodeAreaSpawnRequestedTag>(node);
                        entityManager.AddComponent<NodeAreaSpawnedTag>(node);
                        entityManager.SetComponentEnabled<NodeAreaSpawnedTag>(node, false);
                        entityManager.AddComponentData(node, new NodeSettingsComponent { Weight = 1 });
                        entityManager.SetComponentEnabled<NodeSettingsComponent>(node, false);
                        PedestrianNodeEntityUtils.AddConnectedEntity(entityManager, node, nearest);
                        break;
                    case "trigger":
                        var type = fields.Length > 3 && fields[3] == "fear" ? TriggerAreaType.FearPointTrigger : TriggerAreaType.Default;
                        entityManager.AddComponentData(node, new TriggerComponent { Position = position, TriggerDistanceSQ = values[0] * values[0], TriggerAreaType = type });
                        break;
                }

                output.WriteLine($"  {fields[0]} node {node.Index} at {(UnityEngine.Vector3)position}, joined to road node {nearest.Index}");
            }

            return true;
        }

        /// <summary>A node pedestrians walk to and from, joined both ways with the road node.</summary>
        private static void Walkable(EntityManager entityManager, Entity node, PedestrianNodeType type, Entity roadNode)
        {
            entityManager.AddComponentData(node, new NodeSettingsComponent { NodeType = type, Weight = 1, MaxPathWidth = 1, Height = 1 });
            entityManager.AddComponentData(node, new NodeCapacityComponent { MaxAvailableCount = -1 });
            entityManager.AddComponentData(node, new NodeLightSettingsComponent { LightEntity = Entity.Null, CrosswalkIndex = -1 });
            PedestrianNodeEntityUtils.AddConnection(entityManager, node, roadNode);
        }
    }
}
