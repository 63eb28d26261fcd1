/*
 * Grounds every registered simple car each physics step. It casts one ray per car down the car's
 * own up axis in a single batched job, sets IsGrounded from whether that ray hit, and then ticks
 * each car's physics. Each frame it ticks their visuals. A static instance is created on first use
 * by any car. It holds one list and one persistent pair of command and result arrays, and ray i
 * belongs to vehicles[i].
 */
using System.Collections.Generic;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Jobs;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Mono
{
    /// <summary>
    /// Runs before default-order scripts in each step.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class SimpleVehicleManager : MonoBehaviour
    {
        /// <summary>
        /// Sets the initial raycast array size; the arrays grow when more cars register.
        /// </summary>
        [SerializeField] int capacity = 1000;
        /// <summary>
        /// Minimum number of rays per job slice handed to ScheduleBatch.
        /// </summary>
        [SerializeField] int raycastsPerJob = 16;

        [SerializeField] bool doProfile;
        
        private NativeArray<RaycastHit> results;
        private NativeArray<RaycastCommand> commands;
        private static SimpleVehicleManager instance;

        List<SimpleVehicleController> vehicles = new List<SimpleVehicleController>();

        public bool JobSystem => true;

        public static SimpleVehicleManager Instance
        {
            get
            {
                if (instance == null)
                {
                    // AddComponent runs Awake at once, which allocates the arrays. The new object
                    // is placed beside the ArcadeVehicleManager when one is found.
                    instance = new GameObject(nameof(SimpleVehicleManager)).AddComponent<SimpleVehicleManager>();
                    var arcadeVehicleManager = ObjectUtils.FindObjectOfType<ArcadeVehicleManager>(false);
                    if (arcadeVehicleManager != null)
                    {
                        instance.transform.SetParent(arcadeVehicleManager.transform.parent);
                    }
                }

                return instance;
            }
            set => instance = value;
        }

        public static SimpleVehicleManager InstanceIfExists => instance;

        protected void Awake()
        {
            // A manager placed in a scene registers itself here, so the lazy getter does not
            // create another.
            Instance = this;
            vehicles = new List<SimpleVehicleController>(capacity);
            results = new NativeArray<RaycastHit>(capacity, Allocator.Persistent);
            commands = new NativeArray<RaycastCommand>(capacity, Allocator.Persistent);
        }

        protected void OnDestroy()
        {
            Instance = null;
            results.Dispose();
            commands.Dispose();
        }

        void FixedUpdate()
        {
            if (!JobSystem)
            {
                TickFixed();
                return;
            }

            PopulateCommands();
            // At most one hit per ray; Complete waits so the results can be read below.
            JobHandle handle = RaycastCommand.ScheduleBatch(commands, results, raycastsPerJob, 1);
            handle.Complete();

            for (int i = 0; i < vehicles.Count; i++)
            {
                // A collider instance ID of 0 means the ray hit nothing, so the car counts as
                // airborne.
                vehicles[i].IsGrounded = results[i].colliderInstanceID != 0;
            }

            TickFixed();
        }

        void Update()
        {
            Tick();
        }

        public void Add(SimpleVehicleController arcadeVehicle)
        {
            vehicles.Add(arcadeVehicle);
        }

        public void Remove(SimpleVehicleController arcadeVehicle)
        {
            // List.Remove drops only the first match, and a car that was never added is ignored.
            vehicles.Remove(arcadeVehicle);
        }

        void PopulateCommands()
        {
            // The arrays only grow, to exactly the current car count, and never shrink.
            if (commands.Length < vehicles.Count)
            {
                commands.Dispose();
                results.Dispose();
                commands = new NativeArray<RaycastCommand>(vehicles.Count, Allocator.Persistent);
                results = new NativeArray<RaycastHit>(vehicles.Count, Allocator.Persistent);
            }

            // Populate commands
            for (int i = 0; i < vehicles.Count; i++)
            {
                var vehicle = vehicles[i];
                var vehicleTransform = vehicle.transform;
                var normal = vehicleTransform.up;
                
                // Only hits on groundLayers within groundCheckDistance of RaycastOrigin are
                // reported.
                commands[i] = new RaycastCommand(vehicle.RaycastOrigin, -normal, new QueryParameters { layerMask = vehicle.groundLayers.value }, vehicle.groundCheckDistance);
            }
        }

        void TickFixed()
        {
            for (int i = 0; i < vehicles.Count; i++)
            {
                vehicles[i].TickFixed();
            }
        }

        void Tick()
        {
            for (int i = 0; i < vehicles.Count; i++)
            {
                vehicles[i].Tick();
            }
        }
    }
}
