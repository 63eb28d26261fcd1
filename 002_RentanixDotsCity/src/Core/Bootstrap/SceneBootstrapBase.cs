using System;
using System.Linq;
using Rentanix.DotsCity.Simulation.Road;
using UnityEngine;

namespace Rentanix.DotsCity.Core.Bootstrap
{
    /// <summary>
    /// Starts the city: once its entities are loaded, it initializes the scene's initializers,
    /// settings first, creates the core systems that the world does not create by itself and
    /// raises OnEntityLoaded.
    /// </summary>
    public class SceneBootstrapBase : MonoBehaviour
    {
        public static event Action OnEntityLoaded;

        public bool Loaded { get; private set; }

        /// <summary>
        /// The scene's runtime configs make their entities at Start, from their current values.
        /// </summary>
        protected virtual void Awake()
        {
            foreach (var config in FindObjectsOfType<RuntimeConfigAwaiter>())
            {
                config.Initialize(true);
            }
        }

        protected virtual void Start()
        {
            var initializers = FindObjectsOfType<InitializerBase>()
                .OrderBy(initializer => initializer is CitySettingsInitializerBase ? 0 : 1)
                .ToArray();

            foreach (var initializer in initializers)
            {
                initializer.Initialize();
            }

            DefaultWorldUtils.CreateAndAddSystemUnmanaged<LifeTimeEntitySystem, DestroyGroup>();
            DefaultWorldUtils.CreateAndAddSystemManaged<CameraDataSystem, CullSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<CalcCameraCustomCullingPreinitSystem, CullSimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<CullStaticPhysicsSystem, MainThreadEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<RevertCulledPhysicsSystem, MainThreadEventGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<LightHandlerSwitchSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<WorldLightListenerSystem, SimulationGroup>();
            DefaultWorldUtils.CreateAndAddSystemUnmanaged<WorldLightSwitchSystem, SimulationGroup>();

            Loaded = true;
            OnEntityLoaded?.Invoke();
        }

        protected virtual void OnDestroy()
        {
            foreach (var initializer in FindObjectsOfType<InitializerBase>())
            {
                initializer.Dispose();
            }
        }
    }
}
