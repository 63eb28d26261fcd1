/*
 * Each Update with Draw on, lists the entities of the subclass query, creates a button for each
 * new entity, and moves existing buttons to the entity's LocalTransform position. A button click
 * raises OnEntitySelected with its entity. Initialize must run before drawing so that the query
 * exists. Subclasses supply the query and decide how buttons are set up and moved.
 */
using System;
using System.Collections.Generic;
using Rentanix.DotsCity.Simulation.Navigation;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;
using UnityEngine;

namespace Rentanix.DotsCity.Hybrid.Core
{
    /// <summary>
    /// While Draw is on, keeps a button (a copy of buttonPrefab) over each entity of the scene
    /// query; pressing one tells OnEntitySelected which entity it stands for.
    /// </summary>
    public abstract class EntitySceneSelectorServiceBase<TButton> : MonoBehaviour, IEntityNodeSelectorService where TButton : Component
    {
        [SerializeField] private TButton buttonPrefab;

        /// <summary>
        /// One button per entity. Buttons are only added while drawing, and they stay until
        /// ClearAll, even for entities that have left the query.
        /// </summary>
        private readonly Dictionary<Entity, TButton> buttons = new Dictionary<Entity, TButton>();
        private EntityQuery sceneEntityQuery;

        /// <summary>
        /// The empty default handler lets the event be raised without a null check.
        /// </summary>
        public event Action<Entity> OnEntitySelected = entity => { };

        public bool Draw { get; set; }

        protected EntityManager EntityManager => World.DefaultGameObjectInjectionWorld.EntityManager;

        public void Initialize()
        {
            sceneEntityQuery = GetSceneEntityQuery();
        }

        /// <summary>
        /// Destroys every button and empties the map, so the next drawn frame builds them all
        /// again.
        /// </summary>
        public void ClearAll()
        {
            foreach (var button in buttons.Values)
            {
                Destroy(button.gameObject);
            }

            buttons.Clear();
        }

        protected virtual void Update()
        {
            if (!Draw)
            {
                return;
            }

            // The Temp array is freed automatically at the end of the frame.
            foreach (var entity in sceneEntityQuery.ToEntityArray(Allocator.Temp))
            {
                // The click closure captures this entity, so each button reports its own entity.
                var data = new SceneEntityData
                {
                    Entity = entity,
                    Position = EntityManager.GetComponentData<LocalTransform>(entity).Position,
                    OnClick = () => OnEntitySelected(entity),
                };

                if (buttons.TryGetValue(entity, out var button))
                {
                    UpdateButtonPosition(button, data);
                }
                else
                {
                    // The copy is parented to this object and activated, so it shows even if the
                    // prefab is inactive.
                    button = Instantiate(buttonPrefab, transform);
                    button.gameObject.SetActive(true);
                    buttons.Add(entity, button);
                    InitButton(button, data);
                }
            }
        }

        protected abstract EntityQuery GetSceneEntityQuery();

        protected abstract void InitWorldButton(TButton button, Entity entity, Vector3 pos, Action action, string text);

        protected abstract void InitButton(TButton button, SceneEntityData sceneEntityData);

        protected abstract void UpdateButtonPosition(TButton button, SceneEntityData sceneEntityData);
    }
}
