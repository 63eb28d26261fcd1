/*
 * Base for services that give agent entities custom routes to a target node or point.
 * SetFollowPath first asks the subclass to add the follow-path components, then to set the target.
 * Subclasses report progress through RaiseStatusUpdate, which passes each change to
 * OnStatusUpdated listeners such as a path selector. GetStatus reads the status straight from
 * PathAgentComponent.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Navigation
{
    public abstract partial class EntityCustomPathServiceBase : MonoBehaviour
    {
        /// <summary>
        /// The empty default handler lets Invoke run with no subscribers and no null check.
        /// </summary>
        public event Action<Entity, PathStatus> OnStatusUpdated = (a, b) => { };

        /// <summary>
        /// Looked up from the default world on every access.
        /// </summary>
        protected EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        public abstract bool RemoveFollowPath(Entity entity);

        public abstract bool EntityHasRouteComponent(Entity entity);

        public abstract bool IsFollowingPath(Entity entity);

        public abstract void GetPathPoints(Entity entity, ref List<Vector3> points);

        public abstract void RecalculateTarget(Entity entity);

        public abstract void StartPath(Entity entity);

        public abstract NativeArray<Entity> GetAgentEntities(Allocator allocator);

        protected abstract void SetTargetInternal(Entity entity, Entity endNode);

        /// <summary>
        /// A route to endNode that ends at destination; by default the route ends at the node.
        /// </summary>
        protected virtual void SetTargetInternal(Entity entity, Entity endNode, float3 destination)
        {
            SetTargetInternal(entity, endNode);
        }

        protected abstract bool AddFollowPathComponents(Entity entity);

        protected virtual void Awake()
        {
        }

        public void SetFollowPath(Entity entity, Entity endNode)
        {
            // Order matters: the target is written only after the follow-path components have been
            // requested.
            AddFollowPathComponents(entity);

            SetTargetInternal(entity, endNode);
        }

        public void SetFollowPath(Entity entity, Entity endNode, float3 destination)
        {
            AddFollowPathComponents(entity);

            SetTargetInternal(entity, endNode, destination);
        }

        public PathStatus GetStatus(Entity entity)
        {
            if (EntityManager.HasComponent<PathAgentComponent>(entity))
            {
                var pathAgentComponent = EntityManager.GetComponentData<PathAgentComponent>(entity);
                return pathAgentComponent.Status;
            }

            // An entity without PathAgentComponent, including one already destroyed, reports
            // AgentNotExist instead of throwing.
            return PathStatus.AgentNotExist;
        }

        public void RecalculateAllTargets()
        {
            // The TempJob array lives only for this loop and is disposed right after each agent's
            // target has been recalculated.
            var entities = GetAgentEntities(Allocator.TempJob);

            for (int i = 0; i < entities.Length; i++)
            {
                RecalculateTarget(entities[i]);
            }

            entities.Dispose();
        }

        /// <summary>
        /// Subclasses report each status change here, and every listener receives the entity with
        /// its new status.
        /// </summary>
        protected virtual void RaiseStatusUpdate(Entity entity, PathStatus status)
        {
            this.OnStatusUpdated.Invoke(entity, status);
        }
    }
}
