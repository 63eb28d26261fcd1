/*
 * Bridges the trigger-node ECS system to managed code. When the config is activated, Start
 * registers a TriggerNodeSystem in the main-thread event playback group and hands it this service.
 * The system calls RaiseEvent for each triggering entity, which fires the global OnTriggerEnter
 * event first and then any listeners registered for that node entity. Listeners are kept per node
 * entity, and a node's list is dropped once its last listener is removed.
 */
using Rentanix.DotsCity.Events.Authoring;
using Unity.Jobs;
using Unity.Entities;
using Unity.Collections;
using System.Collections.Generic;
using Rentanix.DotsCity.Core;
using UnityEngine;
using Rentanix.Extensions;
using System;

namespace Rentanix.DotsCity.Events
{
    /// <summary>
    /// The very low execution order makes this component's callbacks run before those of scripts
    /// with default order.
    /// </summary>
    [DefaultExecutionOrderAttribute(-10000)]
    public class TriggerNodeService : SingletonMonoBehaviour<TriggerNodeService>
    {
        /// <summary>
        /// Starts with an empty delegate so it can be invoked without a null check.
        /// </summary>
        public event Action<Entity, Entity, TriggerNodeType> OnTriggerEnter = delegate { };

        [SerializeField]
        private TriggerNodeConfigAuthoring triggerNodeConfig;

        public bool IsActivated
        {
            get
            {
                return triggerNodeConfig && triggerNodeConfig.IsActivated;
            }
        }

        /// <summary>
        /// Set only by Initialize, so it tracks whether the system was actually created, unlike
        /// IsActivated, which only reads the config.
        /// </summary>
        private bool isActivated;

        private Dictionary<Entity, List<ITriggerNodeListener>> listeners = new Dictionary<Entity, List<ITriggerNodeListener>>();

        private void Start()
        {
            if (IsActivated)
            {
                Initialize();
            }
        }

        public void AddListener(Entity nodeEntity, ITriggerNodeListener listener)
        {
            // Registration still goes ahead when inactive; only a log message is written.
            if (!isActivated)
            {
                Debug.Log($"TriggerNodeService. Trying to add listener but <b>TriggerNodeConfig</b> is not activated");
            }

            if (!listeners.ContainsKey(nodeEntity))
            {
                listeners.Add(nodeEntity, new List<ITriggerNodeListener>());
            }

            listeners[nodeEntity].Add(listener);
        }

        public void RemoveListener(Entity nodeEntity, ITriggerNodeListener listener)
        {
            if (listeners.ContainsKey(nodeEntity))
            {
                var nodeListeners = listeners[nodeEntity];
                nodeListeners.Remove(listener);

                if (nodeListeners.Count == 0)
                {
                    listeners.Remove(nodeEntity);
                }
            }
        }

        internal void RaiseEvent(Entity entity, Entity nodeEntity, TriggerNodeType triggerNodeType)
        {
            OnTriggerEnter(entity, nodeEntity, triggerNodeType);

            if (listeners.TryGetValue(nodeEntity, out List<ITriggerNodeListener> nodeListeners))
            {
                for (int i = 0; i < nodeListeners.Count; i++)
                {
                    nodeListeners[i].RaiseEvent(entity, nodeEntity, triggerNodeType);
                }
            }
        }

        private void Initialize()
        {
            isActivated = true;
            var triggerNodeSystem = DefaultWorldUtils.CreateAndAddSystemManaged<TriggerNodeSystem, MainThreadEventPlaybackGroup>(false);
            triggerNodeSystem.Initialize(this);
        }
    }
}
