// Stand-in for the Unity player: the --select run, the scene's route selection UI (a path selector
// with its bounding boxes and path line, the entity selection service, node buttons for pedestrians)
// driven by scripted mouse clicks, and what a person would see of it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rentanix.DotsCity.Hybrid.Core;
using Rentanix.DotsCity.Simulation.Common;
using Rentanix.DotsCity.Simulation.Navigation;
using Rentanix.DotsCity.Simulation.Pedestrian;
using Rentanix.DotsCity.Simulation.Traffic;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace DotsCity.Player
{
    /// <summary>
    /// Builds the route selection objects for either cars or pedestrians as inactive scene objects
    /// and wires the path selector to the custom path service, the path line prefab, the bounding
    /// renderer service and, for pedestrians, the node button selector. BeforeFrame runs before a
    /// frame and looks up the click scripted for the frame about to start (Time.frameCount + 1). It
    /// resolves that click to a world point, or to the lowest-index car or pedestrian, projects the
    /// point through the main camera to pixels and presses mouse button 0 there. AfterFrame writes
    /// the selection and the path line only when their text differs from what was last written,
    /// which it keeps in selected and drawn.
    /// </summary>
    public sealed class SelectionRun
    {
        private readonly TextWriter output;
        private readonly World world;
        private readonly bool traffic;
        private readonly SortedDictionary<int, string> clicks;
        private readonly PathSelectorBase selector;
        private readonly BoundingRendererService bounds;
        private string selected = "nothing selected";
        private string drawn = "";

        public SelectionRun(TextWriter output, World world, bool traffic, SortedDictionary<int, string> clicks)
        {
            this.output = output;
            this.world = world;
            this.traffic = traffic;
            this.clicks = clicks;

            CityPlayer.AddInactive<EntitySelectionService>("Entity Selection Service", null);
            // The prefab assets as the editor left them: the box's four corners, the circle baked by its Setup Circle button.
            BoundingRendererBase marker;
            if (traffic)
            {
                marker = Prefab<BoundingBoxRenderer>("Bounding Box");
                marker.GetComponent<LineRenderer>().positionCount = 4;
            }
            else
            {
                marker = Prefab<CircleLineRenderer>("Bounding Circle");
                typeof(CircleLineRenderer).GetMethod("SetupCircle", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(marker, null);
            }

            bounds = CityPlayer.AddInactive<BoundingRendererService>("Bounding Renderer Service", s => RoadScene.SetField(s, "prefab", marker));
            var line = Prefab<EntityPathLineDrawer>("Path Line");
            EntityCustomPathServiceBase service = traffic
                ? CityPlayer.AddInactive<TrafficCustomPathService>("Traffic Custom Path Service", null)
                : CityPlayer.AddInactive<PedestrianCustomPathService>("Pedestrian Custom Path Service", null);
            service.OnStatusUpdated += (entity, status) => output.WriteLine($"[frame {Time.frameCount}] {Kind} {entity.Index} route: {status}");
            var nodes = traffic ? null : CityPlayer.AddInactive<PedestrianNodeEntitySelectorService>("Pedestrian Node Selector", s => RoadScene.SetField(s, "buttonPrefab", Prefab<WorldInteractView>("Select Button")));

            void Setup(PathSelectorBase s)
            {
                RoadScene.SetField(s, "entityCustomPathService", service);
                RoadScene.SetField(s, "entityPathDrawerBasePrefab", line);
                RoadScene.SetField(s, "boundingRendererService", bounds);
                RoadScene.SetField(s, "selectorSettings", ScriptableObject.CreateInstance<SelectorSettings>());
                RoadScene.SetField(s, "entityNodeSelectorService", nodes?.gameObject);
                RoadScene.SetField(s, "destinationType", traffic ? 1 : 0);
            }

            selector = traffic ? CityPlayer.AddInactive<TrafficPathSelector>("Traffic Path Selector", Setup) : CityPlayer.AddInactive<PedestrianPathSelector>("Pedestrian Path Selector", Setup);
        }

        private string Kind => traffic ? "car" : "pedestrian";

        /// <summary>A prefab asset: an inactive object with the component and, for the renderers, their required line renderer.</summary>
        private static T Prefab<T>(string name) where T : Component
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            var component = gameObject.AddComponent<T>();
            if (component is not WorldInteractView)
            {
                RoadScene.SetField(component, "lineRenderer", gameObject.GetComponent<LineRenderer>());
            }

            return component;
        }

        /// <summary>Before the frame: the mouse is pressed where this frame's scripted click points.</summary>
        public void BeforeFrame()
        {
            if (!clicks.TryGetValue(Time.frameCount + 1, out var target))
            {
                return;
            }

            var point = TargetPoint(target);
            if (point == null)
            {
                output.WriteLine($"[frame {Time.frameCount + 1}] click at {target}: nothing there");
                return;
            }

            var camera = Camera.main;
            var ndc = (camera.projectionMatrix * camera.worldToCameraMatrix).MultiplyPoint(point.Value);
            Input.PressMouseButton(0, new Vector3((ndc.x + 1) / 2 * Screen.width, (ndc.y + 1) / 2 * Screen.height));
            output.WriteLine($"[frame {Time.frameCount + 1}] click at {point.Value} ({target})");
        }

        /// <summary>A world point, or where the first car or pedestrian is now.</summary>
        private Vector3? TargetPoint(string target)
        {
            if (target != "car" && target != "pedestrian")
            {
                var parts = target.Split(',').Select(p => float.Parse(p, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
                return new Vector3(parts[0], parts[1], parts[2]);
            }

            var kind = target == "car" ? ComponentType.ReadOnly<TrafficTag>() : ComponentType.ReadOnly<PedestrianMovementSettings>();
            var entities = world.EntityManager.CreateEntityQuery(kind, ComponentType.ReadOnly<LocalTransform>()).ToEntityArray(Allocator.Temp).ToArray();
            return entities.Length == 0 ? null : (Vector3)world.EntityManager.GetComponentData<LocalTransform>(entities.OrderBy(e => e.Index).First()).Position;
        }

        /// <summary>After the frame: what is selected, its bounding box, and the path line drawn.</summary>
        public void AfterFrame()
        {
            var marker = bounds.GetComponentsInChildren<BoundingRendererBase>().FirstOrDefault();
            var buttons = Object.FindObjectsOfType<WorldInteractView>().Count(b => b.gameObject.activeInHierarchy);
            var view = selector.SelectedEntity == Entity.Null ? "nothing selected" : $"selected {Kind} {selector.SelectedEntity.Index}"
                + (marker == null ? "" : $", {(traffic ? "bounding box" : "circle")} shown in {marker.GetComponent<LineRenderer>().startColor}")
                + (traffic ? "" : $", {buttons} node buttons shown");
            if (view != selected)
            {
                selected = view;
                output.WriteLine($"[frame {Time.frameCount}] {view}");
            }

            var line = selector.GetComponentsInChildren<EntityPathLineDrawer>().FirstOrDefault()?.GetComponent<LineRenderer>();
            var text = line == null ? "" : string.Join(" -> ", Enumerable.Range(0, line.positionCount).Select(i => line.GetPosition(i).ToString()));
            if (text != drawn)
            {
                drawn = text;
                output.WriteLine(text == "" ? $"[frame {Time.frameCount}] path line hidden" : $"[frame {Time.frameCount}] path line drawn ({line.startColor}): {text}");
            }
        }
    }
}
