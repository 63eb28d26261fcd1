/*
 * Simulates a raycast-suspension car on a Rigidbody. In each fixed tick, every wheel is a ray cast
 * down the car's local down axis from its spring origin. A hit becomes a damped spring force at
 * that origin, and a miss resets the spring to its rest length. When at least one wheel is
 * grounded and an input exists, throttle and sideways grip are applied as accelerations scaled by
 * the grounded share, and steering yaws the body while it moves. Tick places the wheel visuals at
 * their current spring lengths. When JobManager is set, TickFixed reads each wheel's Hit as it
 * already stands and casts no ray.
 */
using System.Collections.Generic;
using Rentanix.DotsCity.Simulation.Car;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Mono
{
    /// <summary>
    /// Car held up by a damped spring per wheel along its down axis and driven by its IVehicleInput; ticked by
    /// ArcadeVehicleManager, which casts the wheel rays in one batch when JobManager is set.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class ArcadeVehicleController : MonoBehaviour
    {
        /// <summary>
        /// The default of 1 is the mask for layer 0 only.
        /// </summary>
        public LayerMask RaycastLayer = 1;
        public float SpringRestLength = 0.5f;
        [Tooltip("Spring force per metre of compression, per wheel")]
        public float SpringStrength = 20000f;
        public float SpringDamper = 3000f;
        public float WheelRadius = 0.3f;
        [Tooltip("Forward acceleration in m/s² at full throttle")]
        public float Acceleration = 5f;
        [Tooltip("Share of the sideways speed removed per second")]
        public float Grip = 5f;
        [Tooltip("Yaw in degrees per second at full steering")]
        public float TurnSpeed = 60f;
        public List<ArcadeWheelData> AllWheels = new List<ArcadeWheelData>();

        private Rigidbody rb;
        private IVehicleInput vehicleInput;

        /// <summary>
        /// Set on registration: the manager casts the wheel rays; otherwise each car casts its own.
        /// </summary>
        public bool JobManager { get; set; }

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            vehicleInput = GetComponent<IVehicleInput>();

            foreach (var wheel in AllWheels)
            {
                // Starting at rest length means the first spring velocity is measured from rest.
                wheel.SpringLength = SpringRestLength;
            }
        }

        private void OnEnable()
        {
            if (ArcadeVehicleManager.Instance)
            {
                ArcadeVehicleManager.Instance.Add(this);
            }
        }

        private void OnDisable()
        {
            if (ArcadeVehicleManager.Instance)
            {
                ArcadeVehicleManager.Instance.Remove(this);
            }
        }

        public void TickFixed()
        {
            int grounded = 0;
            Vector3 up = transform.up;

            foreach (var wheel in AllWheels)
            {
                Vector3 origin = SpringOrigin(wheel);

                if (!JobManager)
                {
                    // The ray reaches rest length plus wheel radius, so any hit means the spring
                    // is at or below rest length. A miss leaves the hit at its default, with no
                    // collider.
                    Physics.Raycast(origin, -up, out RaycastHit hit, SpringRestLength + WheelRadius, RaycastLayer);
                    wheel.Hit = hit;
                }

                if (wheel.Hit.collider == null)
                {
                    wheel.SpringLength = SpringRestLength;
                    continue;
                }

                // For example, a hit at 0.7 with radius 0.3 gives a length of 0.4. With a previous
                // length of 0.45 and a 0.02 s step, lengthVelocity is -2.5 m/s, meaning the spring
                // is compressing.
                float length = wheel.Hit.distance - WheelRadius;
                float lengthVelocity = (length - wheel.SpringLength) / Time.fixedDeltaTime;
                wheel.SpringLength = length;
                // The force is applied at the spring origin, along the car's up axis, so wheels
                // that sit off-centre also pitch and roll the body.
                rb.AddForceAtPosition(up * SpringMath.CalculateForceDamped(length, lengthVelocity, SpringRestLength, SpringStrength, SpringDamper), origin);
                grounded++;
            }

            if (grounded == 0 || vehicleInput == null)
            {
                return;
            }

            // Drive and side grip act only through the share of wheels on the ground.
            float contact = grounded / (float)AllWheels.Count;
            Vector3 forward = transform.forward, right = transform.right;
            Vector3 velocity = rb.linearVelocity;
            float forwardSpeed = Vector3.Dot(velocity, forward);
            // Grip removes sideways velocity times Grip per second. For example, with Grip 5 and 2
            // m/s of sideways speed, all wheels down, it pushes 10 m/s² against the slide.
            rb.AddForce((vehicleInput.Throttle * Acceleration * forward - Vector3.Dot(velocity, right) * Grip * right) * contact, ForceMode.Acceleration);

            // Steering is ignored below 0.5 m/s of forward speed, and reversing flips the yaw
            // sign. For example, steering 1 at TurnSpeed 60 with all wheels down and a 0.02 s step
            // yaws 1.2 degrees per tick.
            if (vehicleInput.Steering != 0 && Mathf.Abs(forwardSpeed) > 0.5f)
            {
                float yaw = vehicleInput.Steering * TurnSpeed * contact * Time.fixedDeltaTime * (forwardSpeed < 0 ? -1f : 1f);
                rb.MoveRotation(rb.rotation * Quaternion.Euler(0, yaw, 0));
            }
        }

        public void Tick()
        {
            foreach (var wheel in AllWheels)
            {
                if (wheel.Wheel != null)
                {
                    // Each wheel visual hangs below its origin by the spring length last set in
                    // TickFixed, which is the rest length when that wheel's ray missed.
                    wheel.Wheel.position = SpringOrigin(wheel) - transform.up * wheel.SpringLength;
                }
            }
        }

        private Vector3 SpringOrigin(ArcadeWheelData wheel) => transform.position + transform.rotation * wheel.SpringOriginLocalPos;
    }
}
