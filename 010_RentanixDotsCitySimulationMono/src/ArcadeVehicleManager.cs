/*
 * Drives every registered arcade car from one place. Each physics step it can batch one downward
 * suspension ray per wheel into a single Unity job, copy each hit back to its wheel, and then tick
 * every car. Each frame it ticks the cars again for per-frame work. Whether the batch runs depends
 * on the traffic settings asset, and it falls back to no jobs when the asset or its config is
 * missing. The command and result arrays are one persistent pair shared by PopulateCommands and
 * FixedUpdate, indexed by a running counter that walks vehicles and wheels in the same order in
 * both.
 */
using System.Collections.Generic;
using Rentanix.Extensions;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Mono
{
    /// <summary>
    /// The negative order makes this FixedUpdate run before default-order scripts in the same step.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class ArcadeVehicleManager : SingletonMonoBehaviour<ArcadeVehicleManager>
    {
        [SerializeField] int raycastsPerJob = 32;

        [SerializeField] Traffic.Authoring.TrafficSettings trafficSettings;
        [SerializeField] bool doProfile;

        List<ArcadeVehicleController> vehicles = new List<ArcadeVehicleController>();
        const int Capacity = 1000;
        const int WheelCount = 4;

        private NativeArray<RaycastHit> results;
        private NativeArray<RaycastCommand> commands;

        public bool JobSystem => trafficSettings?.TrafficSettingsConfig?.JobSystem ?? false;

        protected override void Awake()
        {
            base.Awake();
            // Sized for Capacity cars with WheelCount wheels each, e.g. 1000 * 4 = 4000 raycasts;
            // the arrays grow when more wheels register.
            results = new NativeArray<RaycastHit>(Capacity * WheelCount, Allocator.Persistent);
            commands = new NativeArray<RaycastCommand>(Capacity * WheelCount, Allocator.Persistent);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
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
            // The last argument allows at most one hit per ray, so results line up one to one with
            // commands; Complete blocks until every ray is done, before any result is read.
            JobHandle handle = RaycastCommand.ScheduleBatch(commands, results, raycastsPerJob, 1);
            handle.Complete();

            // This must walk vehicles and wheels in exactly the order PopulateCommands used, or
            // hits land on the wrong wheels.
            int raycastCount = 0;

            for (int x = 0; x < vehicles.Count; x++)
            {
                var wheelData = vehicles[x].AllWheels;

                for (int i = 0; i < wheelData.Count; i++)
                {
                    wheelData[i].Hit = results[raycastCount];
                    raycastCount++;
                }
            }

            TickFixed();
        }

        void Update()
        {
            Tick();
        }

        public void Add(ArcadeVehicleController arcadeVehicle)
        {
            vehicles.Add(arcadeVehicle);
            // The job flag is copied once when the car registers; later settings changes do not
            // reach cars already added.
            arcadeVehicle.JobManager = JobSystem;
        }

        public void Remove(ArcadeVehicleController arcadeVehicle)
        {
            vehicles.Remove(arcadeVehicle);
        }

        void PopulateCommands()
        {
            int raycastCount = 0;

            for (int x = 0; x < vehicles.Count; x++)
            {
                raycastCount += vehicles[x].AllWheels.Count;
            }

            // The arrays only grow, and each is replaced by one of exact size; e.g. 1001 cars with
            // 4 wheels need 4004 > 4000 slots. They never shrink when cars leave.
            if (commands.Length < raycastCount)
            {
                commands.Dispose();
                results.Dispose();
                commands = new NativeArray<RaycastCommand>(raycastCount, Allocator.Persistent);
                results = new NativeArray<RaycastHit>(raycastCount, Allocator.Persistent);
            }

            raycastCount = 0;

            // Populate commands
            for (int x = 0; x < vehicles.Count; x++)
            {
                ArcadeVehicleController vehicle = vehicles[x];

                var vehicleTransform = vehicle.transform;
                var normal = vehicleTransform.up;
                var tf = new RigidTransform(vehicleTransform.rotation, vehicleTransform.position);
                var wheelData = vehicles[x].AllWheels;

                for (int i = 0; i < wheelData.Count; i++)
                {
                    var wheel = wheelData[i];
                    var springOriginWS = math.transform(tf, wheel.SpringOriginLocalPos);
                    var dir = -normal;
                    var queryParams = new QueryParameters
                    {
                        layerMask = vehicle.RaycastLayer.value,
                    };
                    // The ray runs down the car's own up axis from the spring origin, far enough
                    // to reach the wheel bottom at rest, e.g. 0.5 rest length + 0.3 radius = 0.8
                    // m.
                    var length = vehicle.SpringRestLength + vehicle.WheelRadius;

                    commands[raycastCount] = new RaycastCommand(springOriginWS, dir, queryParams, length);
                    raycastCount++;
                }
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
