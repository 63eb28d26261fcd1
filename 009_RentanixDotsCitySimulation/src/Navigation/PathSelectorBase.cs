/*
 * Lets a user pick an agent entity with the mouse, give it a route and follow the route's
 * progress. Each Update first drops a selection whose entity is gone, then turns a click into a
 * world point that selects an agent or, in CustomPoint mode, becomes the destination. In Node mode
 * a separate node selector service draws while an agent is selected, and its pick sends the agent
 * to that node. Status events from the custom path service drive idle state, path preview and
 * bounding box colors, with SelectorSettings deciding what happens on select, find and completion.
 */
using Rentanix.Attributes;
using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Simulation.Common;
using Rentanix.Extensions;
using System.Collections.Generic;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    public abstract partial class PathSelectorBase : MonoBehaviour
    {
        [ShowIf("NodeDestination")]
        [SerializeField] private GameObject entityNodeSelectorService;
        /// <summary>
        /// Must be assigned: Awake subscribes to its status event without a null check.
        /// </summary>
        [SerializeField] private EntityCustomPathServiceBase entityCustomPathService;

        /// <summary>
        /// Optional; when unset no path preview is drawn.
        /// </summary>
        [SerializeField] private EntityPathDrawerBase entityPathDrawerBasePrefab;
        /// <summary>
        /// Optional; every use goes through a null-conditional call, so bounding boxes are skipped
        /// when unset.
        /// </summary>
        [SerializeField] private BoundingRendererServiceBase boundingRendererService;

        [ShowIf("CustomDestinationAvailable")]
        [SerializeField] private DestinationType destinationType;
        [SerializeField] private SurfaceType surfaceType;

        [Header("Settings")]
        [Expandable]
        [SerializeField] private SelectorSettings selectorSettings;
        [ShowIf("Raycast")]
        [SerializeField] private LayerMask surfaceMask = -1;

        private IEntityNodeSelectorService entitySelectorServiceBase;
        private EntityPathDrawerBase entityPathDrawerBase;
        /// <summary>
        /// Reused buffer that GetPathPoints fills for the preview.
        /// </summary>
        private List<Vector3> points = new List<Vector3>();

        protected abstract EntitySelectionService.EntityType EntityType { get; }

        public Entity SelectedEntity { get; private set; }

        public bool HasSelectedEntity => SelectedEntity != Entity.Null;

        protected virtual bool CustomDestinationAvailable => true;

        protected virtual Camera MainCamera => Camera.main;

        protected bool NodeDestination => destinationType == DestinationType.Node;

        private bool Raycast => surfaceType == SurfaceType.Raycast;

        /// <summary>
        /// These accessors read selectorSettings directly, so the asset must be assigned.
        /// </summary>
        private bool IdleOnSelect => selectorSettings.IdleOnSelect;

        private bool ShowPathPreview => selectorSettings.ShowPathPreview;

        private bool ContinueRandomOnUnselect => selectorSettings.ContinueRandomOnUnselect;

        private bool AutoStartOnFound => selectorSettings.AutoStartOnFound;

        private float EntitySelectionRadius => selectorSettings.EntitySelectionRadius;

        private PathCompleteActionType PathCompleteAction => selectorSettings.PathCompleteAction;

        protected EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        protected EntityCustomPathServiceBase EntityCustomPathService => entityCustomPathService;

        public abstract void ChangeIdleState(Entity selectedEntity, bool isIdle);

        protected abstract bool EntityExist(Entity entity);

        protected virtual void Awake()
        {
            if (entityPathDrawerBasePrefab)
            {
                // The drawer becomes a child of this object and starts inactive.
                entityPathDrawerBase = Instantiate(entityPathDrawerBasePrefab, transform);
                entityPathDrawerBase.gameObject.SetActive(false);
            }

            // In CustomPoint mode entitySelectorServiceBase stays null, which
            // SwitchSelectionService tolerates by returning early.
            if (NodeDestination)
            {
                // The GameObject needs a component implementing IEntityNodeSelectorService;
                // otherwise an error is logged and node picks never reach this selector.
                if (entityNodeSelectorService != null && entityNodeSelectorService.TryGetComponent(out entitySelectorServiceBase))
                {
                    entitySelectorServiceBase.Initialize();
                    entitySelectorServiceBase.OnEntitySelected += EntitySelectorService_OnEntitySelected;
                }
                else
                {
                    Debug.LogError($"PathSelector {name}. EntitySelectorServiceBase is null or doesn't implement <b>IEntitySceneSelectorService</b> interface");
                }
            }

            entityCustomPathService.OnStatusUpdated += CustomPathService_OnStatusUpdated;
        }

        protected virtual void Update()
        {
            // Runs before input, so a vanished selection is cleared before this frame's click is
            // handled.
            ProcessSelectedEntity();
            ProcessInput();
        }

        public void SwitchActiveState(bool isActive)
        {
            // A disabled component gets no Update, so neither input nor the selection check runs
            // until it is enabled again.
            this.enabled = isActive;

            if (!isActive)
            {
                UnselectEntity();
            }
        }

        public bool TryToSelectEntity(Vector3 worldPosition)
        {
            var entity = SingletonMonoBehaviour<EntitySelectionService>.Instance.SelectEntity(worldPosition, EntityType, EntitySelectionRadius);

            if (entity != Entity.Null)
            {
                SelectEntity(entity);
                return true;
            }

            return false;
        }

        public void SelectEntity(Entity newSelectedEntity)
        {
            // The current selection is released first, with its status color restored, so picking
            // the same entity again toggles it off: clicking agent A twice leaves nothing
            // selected.
            if (SelectedEntity != Entity.Null)
            {
                bool isSameEntity = SelectedEntity == newSelectedEntity;
                SetColorByStatus(SelectedEntity);
                UnselectEntity();
                if (isSameEntity) return;
            }

            // Checked after the old selection is released, so a rejected pick leaves nothing
            // selected.
            if (!CanSelect(newSelectedEntity))
            {
                return;
            }

            SelectedEntity = newSelectedEntity;

            SwitchSelectionService(true);

            boundingRendererService?.Select(newSelectedEntity);

            // An agent already on a route has its preview drawn at once instead of waiting for the
            // next status event.
            if (entityCustomPathService.IsFollowingPath(newSelectedEntity))
            {
                UpdatePathView(newSelectedEntity);
            }

            if (IdleOnSelect)
            {
                ChangeIdleState(SelectedEntity, true);
            }
        }

        public void UnselectEntity(bool entityDestroyed = false)
        {
            if (SelectedEntity == Entity.Null)
            {
                return;
            }

            SwitchSelectionService(false);

            // entityDestroyed skips the status and existence queries and only drops the bounding
            // box.
            if (!entityDestroyed)
            {
                var pathStatus = entityCustomPathService.GetStatus(SelectedEntity);

                bool isCompletedOrMissingPath = MissingOrCompletePath(pathStatus);

                // The agent keeps its route only while it exists and either has a live path or
                // ContinueRandomOnUnselect is off. With the setting on, status Complete ends in
                // RemoveEntity and drops the follow path, while OnTheWay keeps it and only resumes
                // and recolors.
                if (EntityExist(SelectedEntity) && (!isCompletedOrMissingPath || !ContinueRandomOnUnselect))
                {
                    ChangeIdleState(SelectedEntity, false);
                    SetColorByStatus(SelectedEntity);
                }
                else
                {
                    RemoveEntity(SelectedEntity);
                }
            }
            else
            {
                RemoveRendererBounds(SelectedEntity);
            }

            SelectedEntity = Entity.Null;

            HidePreviewPath();
        }

        public virtual void StartPath(Entity entity)
        {
            // Idle is lifted before the service starts the path.
            ChangeIdleState(entity, false);
            entityCustomPathService.StartPath(entity);
        }

        protected virtual void ProcessSelectedEntity()
        {
            if (SelectedEntity == Entity.Null)
            {
                return;
            }

            // Treated as a plain unselect: EntityExist fails there too, so it ends in
            // RemoveEntity, which then only drops the bounding box.
            if (!EntityExist(SelectedEntity))
            {
                UnselectEntity();
            }
        }

        protected virtual bool CanSelect(Entity entity)
        {
            return EntityExist(entity);
        }

        protected virtual void ProcessStatusChanged(Entity entity, PathStatus pathStatus)
        {
            // Taken before any branch can unselect the entity, so colors and decisions use the
            // selection as it stood when the event arrived.
            var isSelected = EntitySelected(entity);

            switch (pathStatus)
            {
                case PathStatus.NotFound:
                    {
                        // The red tint goes to the shared preview drawer whichever agent failed,
                        // and that agent is left idle.
                        SetErrorPathView();
                        ChangeIdleState(entity, true);
                        SetColorByStatus(entity, PathStatus.NotFound);
                        break;
                    }
                case PathStatus.Found:
                    {
                        // Drawn only when this entity is the selected one, which UpdatePathView
                        // checks.
                        UpdatePathView(entity);

                        // With AutoStartOnFound the agent moves at once; otherwise
                        // ProcessPostFound, empty here, decides.
                        if (AutoStartOnFound)
                        {
                            StartPath(entity);
                        }
                        else
                        {
                            ProcessPostFound(entity);
                        }

                        // A selected agent stays green and any other turns magenta.
                        SetColorByStatus(entity, PathStatus.Found, isSelected);
                        break;
                    }
                case PathStatus.OnTheWay:
                    {
                        SetColorByStatus(entity, PathStatus.OnTheWay, isSelected);
                        break;
                    }
                case PathStatus.Complete:
                    {
                        switch (PathCompleteAction)
                        {
                            case PathCompleteActionType.WaitForNew:
                                ChangeIdleState(entity, true);
                                SetColorByStatus(entity, PathStatus.Complete, isSelected);
                                break;

                            case PathCompleteActionType.ContinueRandom:
                                {
                                    // A selected agent goes through UnselectEntity, whose rules
                                    // decide whether the route is dropped; an unselected one loses
                                    // its follow path directly.
                                    if (isSelected)
                                    {
                                        UnselectEntity();
                                    }
                                    else
                                    {
                                        RemoveEntity(entity);
                                    }
                                    break;
                                }
                            // Custom does nothing here, leaving completion to a subclass that
                            // overrides ProcessStatusChanged.
                            case PathCompleteActionType.Custom:
                                break;
                        }

                        break;
                    }
                case PathStatus.TargetNotExist:
                    {
                        // RemoveEntity resumes the agent and strips its route only if it still
                        // exists, and drops its bounding box in either case.
                        RemoveEntity(entity);

                        if (isSelected)
                        {
                            HidePreviewPath();
                        }

                        break;
                    }
                case PathStatus.AgentNotExist:
                    {
                        // The agent is already gone, so only the selection and bounding box are
                        // cleaned up.
                        if (isSelected)
                        {
                            UnselectEntity(true);
                        }
                        else
                        {
                            RemoveRendererBounds(entity);
                        }

                        break;
                    }
            }
        }

        protected virtual void ProcessPostFound(Entity entity)
        {

        }

        /// <summary>
        /// Sends the selected agent to a clicked point; agents that only go to nodes ignore it.
        /// </summary>
        protected virtual void SetFollowPath(Vector3 worldPosition)
        {
        }

        protected virtual void ProcessInput()
        {
            if (Clicked())
            {
                // A click that hits no surface is ignored.
                if (GetPoint(out var point))
                {
                    switch (destinationType)
                    {
                        // In Node mode clicks only pick agents; destinations come through the node
                        // selector service's event.
                        case DestinationType.Node:
                            TryToSelectEntity(point);
                            break;

                        case DestinationType.CustomPoint:
                            if (SelectedEntity == Entity.Null)
                            {
                                TryToSelectEntity(point);
                            }
                            else
                            {
                                // With an agent selected, a click near another agent switches the
                                // selection, and only a click that finds no agent becomes the
                                // destination.
                                if (!TryToSelectEntity(point))
                                {
                                    SetFollowPath(point);
                                }
                            }
                            break;
                    }
                }
            }
        }

        protected virtual bool Clicked()
        {
            return InputExtension.GetMouseButtonDown(0);
        }

        protected virtual Ray GeyRay()
        {
            return MainCamera.ScreenPointToRay(InputExtension.GetMousePosition());
        }

        protected bool GetPoint(out Vector3 point)
        {
            point = default;

            var ray = GeyRay();

            switch (surfaceType)
            {
                case SurfaceType.FlatPlane:
                    // Horizontal plane through the origin; Plane.Raycast fails when the ray is
                    // parallel to it or points away from it, as when the camera aims above the
                    // horizon.
                    var plane = new Plane(Vector3.up, new Vector3(0, 0, 0));

                    if (plane.Raycast(ray, out float distance))
                    {
                        point = ray.GetPoint(distance);
                        return true;
                    }
                    break;

                case SurfaceType.Raycast:

                    // Unlimited distance, filtered by surfaceMask, with trigger colliders ignored.
                    if (Physics.Raycast(ray, out RaycastHit hit, float.MaxValue, surfaceMask, QueryTriggerInteraction.Ignore))
                    {
                        point = hit.point;
                        return true;
                    }
                    break;
            }

            return false;
        }

        private bool EntitySelected(Entity entity)
        {
            return SelectedEntity == entity;
        }

        private void RemoveEntity(Entity entity)
        {
            // Idle state and route are touched only on live entities.
            if (EntityExist(entity))
            {
                ChangeIdleState(entity, false);
                entityCustomPathService.RemoveFollowPath(entity);
            }

            RemoveRendererBounds(entity);
        }

        protected void SwitchSelectionService(bool isActive)
        {
            // Only Node mode has a node selector service to toggle.
            if (!NodeDestination)
            {
                return;
            }

            entitySelectorServiceBase.Draw = isActive;

            if (!isActive)
            {
                entitySelectorServiceBase.ClearAll();
            }
        }

        protected void UpdatePathView(Entity entity)
        {
            // Only the selected entity's path is previewed, and only when a drawer exists and
            // previews are enabled.
            if (!entityPathDrawerBase || !ShowPathPreview || SelectedEntity != entity) return;

            entityCustomPathService.GetPathPoints(entity, ref points);

            entityPathDrawerBase.Initialize(points);
        }

        protected void SetErrorPathView()
        {
            if (!entityPathDrawerBase || !ShowPathPreview) return;

            entityPathDrawerBase.SetColor(Color.red);
        }

        protected void HidePreviewPath()
        {
            entityPathDrawerBase?.SwitchActiveState(false);
        }

        private void RemoveRendererBounds(Entity entity)
        {
            boundingRendererService?.Remove(entity);
        }

        private void EntitySelectorService_OnEntitySelected(Entity targetEntity)
        {
            // Null picks are ignored; a real node becomes the target of the currently selected
            // agent.
            if (targetEntity == Entity.Null) return;

            entityCustomPathService.SetFollowPath(SelectedEntity, targetEntity);
        }

        private void SetColorByStatus(Entity entity, bool selected = false)
        {
            var status = entityCustomPathService.GetStatus(entity);

            SetColorByStatus(entity, status, selected);
        }

        private void SetColorByStatus(Entity entity, PathStatus status, bool selected = false)
        {
            Color color = GetColorByStatus(status, selected);

            boundingRendererService?.SetColor(entity, color);
        }

        private bool MissingOrCompletePath(PathStatus status)
        {
            return status == PathStatus.NotFound ||
                 status == PathStatus.Complete ||
                 status == PathStatus.TargetNotExist;
        }

        private Color GetColorByStatus(PathStatus status, bool selected = false)
        {
            // Selection overrides status: a selected agent is always green.
            if (selected)
            {
                return Color.green;
            }

            switch (status)
            {
                case PathStatus.WaitingForPath:
                    return Color.yellow;

                case PathStatus.TargetNotExist:
                    return Color.red;

                case PathStatus.NotFound:
                    return Color.red;

                case PathStatus.Found:
                    return Color.magenta;

                case PathStatus.OnTheWay:
                    return Color.blue;

                case PathStatus.Complete:
                    return Color.yellow;
            }

            // Any other status, such as AgentNotExist, yields the default Color.
            return default;
        }

        private void CustomPathService_OnStatusUpdated(Entity entity, PathStatus pathStatus)
        {
            ProcessStatusChanged(entity, pathStatus);
        }

        private enum SurfaceType
        {
            FlatPlane, Raycast
        }

        private enum DestinationType
        {
            Node, CustomPoint
        }

        public enum PathCompleteActionType
        {
            WaitForNew, ContinueRandom, Custom
        }
    }
}
