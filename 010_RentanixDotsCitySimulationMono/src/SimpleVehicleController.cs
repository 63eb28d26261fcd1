/*
 * Moves a Rigidbody car with arcade rules rather than wheel physics. Each physics step the manager
 * sets IsGrounded from a raycast and calls TickFixed. That pushes the car with mass-scaled
 * impulses for throttle, reverse, braking and coasting, then caps speed, and only when grounded
 * yaws the body and bleeds sideways velocity. Each frame Tick spins and steers the wheel
 * transforms from speed and input. InitParams converts inspector values once into the cached m/s
 * and scaled values the force code reads, so edits that skip InitParams are not seen.
 */
using Rentanix.Attributes;
using Rentanix.DotsCity.Simulation.Car;
using Rentanix.DotsCity.Simulation.Car.Authoring;
using Rentanix.Extensions;
using System.Collections.Generic;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Mono
{
    /// <summary>
    /// Simple vehicle controller class.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    public class SimpleVehicleController : MonoBehaviour, IVehicleSettingsProvider, IVehicleSettingsSync
    {
        // Min turn factor speed in m/s.
        const float MinTurnSpeed = 0.5f;
        // Scale to convert simple acceleration values to forces.
        const float ScaleRate = 100f;
        /// <summary>
        /// This is the share of brake force added on top while the handbrake is held during
        /// braking, e.g. 0.3 * 0.15 = 0.045 extra per step.
        /// </summary>
        const float HandBrakeRate = 0.3f;

        #region Fields

        #region Steering Settings

        [Header("Steering Settings")]
        public TurnFactorType type;

        #endregion

        #region Wheel Settings

        [Header("Wheel Settings")]
        [Range(0f, 5f)] public float wheelRadius = 0.3f;
        [Range(0f, 60f)] public float maxWheelTurnAngle = 30f;

        #endregion

        #region Movement Settings

        [Header("Movement Settings")]
        [Tooltip("Max speed in km/h")]
        [OnValueChanged(nameof(InitParams))]
        [Range(0, 130)] public float maxSpeed = 90f;
        [OnValueChanged(nameof(InitParams))]
        [Range(0f, 200f)]
        public float acceleration = 30f;
        [OnValueChanged(nameof(InitParams))]
        [Range(0, 130)] public float reverse = 25f;
        [Tooltip("Max reverse speed in km/h")]
        [OnValueChanged(nameof(InitParams))]
        [Range(0, 130)] public float maxReverseSpeed = 40f;
        [OnValueChanged(nameof(InitParams))]
        [Range(0, 130)] public float brakeForce = 15f;
        [OnValueChanged(nameof(InitParams))]
        [Range(0, 130)] public float deceleration = 8f;
        /// <summary>
        /// Used as Rigidbody linear damping only while airborne; while grounded, damping is set to
        /// zero.
        /// </summary>
        [Range(0f, 2)] public float airDrag = 0.5f;
        [ShowIf(nameof(Linear))]
        [Range(0f, 2)] public float minTurnFactor = 0.2f;
        [ShowIf(nameof(Linear))]
        [Tooltip("Speed in km/h at which the turn factor is minimum")]
        [OnValueChanged(nameof(InitParams))]
        [Range(0, 130)] public float minTurnFactorSpeed = 90f;
        [ShowIf(nameof(Linear))]
        [Tooltip("How much speed affects turning")]
        [Range(0, 10)]
        public float speedTurnFactor = 3f;
        [OnValueChanged(nameof(InitParams))]
        [Range(0f, 20f)]
        public float traction = 5f;
        [Range(0f, 2)] public float airControl = 0.2f;

        #endregion

        #region Ground Check

        /// <summary>
        /// Starts true and is overwritten by the manager's raycast each physics step; it gates
        /// drive forces, steering, traction and the choice of drag.
        /// </summary>
        public bool IsGrounded { get; set; } = true;
        [Header("Ground Check")]
        [Range(0f, 2f)] public float groundCheckDistance = 0.5f;
        /// <summary>
        /// Added in world space, not rotated with the car.
        /// </summary>
        public Vector3 groundCheckOffset = new Vector3(0, 0, 0);
        public LayerMask groundLayers;

        #endregion

        #region Refs

        [Header("Refs")]
        public List<Transform> frontWheels = new List<Transform>();
        public List<Transform> rearWheels = new List<Transform>();

        #endregion

        #endregion

        #region Private Fields

        private Rigidbody rb;
        /// <summary>
        /// Signed running distance in metres that drives wheel spin: it grows while moving forward
        /// and shrinks while reversing.
        /// </summary>
        private float totalDistanceTraveled;
        private float lastWheelAngle;
        private float maxSpeedMs;
        private float reverseSpeedMs;
        private float minTurnFactorSpeedMs;
        private float circumference;

        /// <summary>
        /// Inspector values divided by ScaleRate. Each acts as a velocity change per physics step
        /// because impulses are multiplied by mass, e.g. acceleration 30 gives 0.3 m/s per step at
        /// full throttle.
        /// </summary>
        private float accelerationScaled;
        private float reverseScaled;
        private float brakeForceScaled;
        private float decelerationScaled;
        private float tractionScaled;
        private bool isBraking;
        private IVehicleInput vehicleInput;
        /// <summary>
        /// Signed speed along the car's forward axis, written each physics step and read by the
        /// per-frame wheel visuals.
        /// </summary>
        private float currentSpeed;

        #endregion

        #region Properties

        public Vector3 RaycastOrigin => transform.position + groundCheckOffset;

        private bool Linear => type == TurnFactorType.Linear;
        private float InputX => vehicleInput.Steering;
        private float InputY => vehicleInput.Throttle;
        private bool IsHandbraking => vehicleInput.Handbrake;
        private Vector3 Velocity { get => rb.linearVelocity; set => rb.linearVelocity = value; }

        #endregion

        #region MonoBehaviour Callbacks

        void Start()
        {
            rb = GetComponent<Rigidbody>();
            // The cached speeds, scaled forces and circumference stay zero until this runs.
            InitParams();
            InitInput();
        }

        private void OnEnable()
        {
            SimpleVehicleManager.Instance.Add(this);
        }

        private void OnDisable()
        {
            // The non-creating accessor keeps a disable during teardown from spawning a new
            // manager.
            SimpleVehicleManager simpleVehicleManager = SimpleVehicleManager.InstanceIfExists;

            if (simpleVehicleManager)
            {
                simpleVehicleManager.Remove(this);
            }
        }

        #endregion

        public void Tick()
        {
            UpdateWheelVisuals();
        }

        public void TickFixed()
        {
            // This runs even while airborne, where it only refreshes currentSpeed and damping and
            // adds no force.
            ApplyVehicleForces();

            if (IsGrounded)
            {
                ApplySteering();
                ApplyTraction();
            }
        }

        #region IVehicleSettingsSync

        public void AddWheel(Transform wheel, bool isSteering = false)
        {
            if (isSteering)
            {
                frontWheels.TryToAdd(wheel);
            }
            else
            {
                rearWheels.TryToAdd(wheel);
            }

            this.SetObjectDirty();
        }

        /// <summary>
        /// Sizes a BoxCollider, reused or added, to enclose every child MeshRenderer in the car's
        /// local space. At least one MeshRenderer must exist, since the first one seeds the bounds.
        /// </summary>
        public void InitializeCollider()
        {
            bool hasBoxCollider = TryGetComponent(out BoxCollider boxCollider);

            if (!hasBoxCollider)
            {
                boxCollider = gameObject.AddComponent<BoxCollider>();
            }

            MeshRenderer[] meshRenderers = GetComponentsInChildren<MeshRenderer>();

            // Seeding with zero size at the first renderer's centre keeps Encapsulate from pulling
            // in the local origin.
            Bounds bounds = new Bounds(transform.InverseTransformPoint(meshRenderers[0].bounds.center), Vector3.zero);

            for (int i = 0; i < meshRenderers.Length; i++)
            {
                Bounds rendererBounds = meshRenderers[i].localBounds;
                // Maps each renderer's local space into the car's, so rotated or scaled children
                // are measured correctly.
                Matrix4x4 toLocal = transform.worldToLocalMatrix * meshRenderers[i].localToWorldMatrix;

                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the sign per axis, e.g. c = 5 gives (+1, -1, +1),
                    // so the 8 values cover every box corner.
                    Vector3 sign = new Vector3((c & 1) == 0 ? -1f : 1f, (c & 2) == 0 ? -1f : 1f, (c & 4) == 0 ? -1f : 1f);
                    Vector3 corner = rendererBounds.center + Vector3.Scale(rendererBounds.extents, sign);
                    bounds.Encapsulate(toLocal.MultiplyPoint3x4(corner));
                }
            }

            // Bounds are gathered in the car's local space, as the collider expects.
            boxCollider.size = bounds.size;
            boxCollider.center = bounds.center;
        }

        public void InitializeCollider(MeshRenderer meshRenderer, bool boxCollider = true)
        {
            if (boxCollider)
            {
                InitializeCollider();
            }
            else
            {
                // An existing MeshCollider on the renderer is left as it is.
                bool hasMeshCollider = meshRenderer.TryGetComponent(out MeshCollider meshCollider);

                if (!hasMeshCollider)
                {
                    MeshCollider meshColliderRef = meshRenderer.gameObject.AddComponent<MeshCollider>();
                    meshColliderRef.convex = true;
                    meshColliderRef.gameObject.layer = gameObject.layer;

                    meshColliderRef.SetObjectDirty();
                }
            }

            this.SetObjectDirty();
        }

        public void InitInput()
        {
            vehicleInput = GetComponent<IVehicleInput>();
        }

        #endregion

        #region IVehicleSettingsProvider

        float IVehicleSettingsProvider.MaxSpeed => maxSpeed;
        float IVehicleSettingsProvider.MaxSteeringAngle => maxWheelTurnAngle;

        void IVehicleSettingsSync.Sync(object sourceObject)
        {
            // A null source, another type or a destroyed object fails this test, and nothing is
            // copied.
            SimpleVehicleController simpleVehicleController = sourceObject as SimpleVehicleController;

            if (!simpleVehicleController)
            {
                return;
            }

            this.maxSpeed = simpleVehicleController.maxSpeed;
            this.acceleration = simpleVehicleController.acceleration;
            this.maxReverseSpeed = simpleVehicleController.maxReverseSpeed;
            this.brakeForce = simpleVehicleController.brakeForce;
            this.deceleration = simpleVehicleController.deceleration;
            this.airDrag = simpleVehicleController.airDrag;
            this.type = simpleVehicleController.type;
            this.minTurnFactor = simpleVehicleController.minTurnFactor;
            this.minTurnFactorSpeed = simpleVehicleController.minTurnFactorSpeed;
            this.traction = simpleVehicleController.traction;
            this.airControl = simpleVehicleController.airControl;

            InitParams();
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Apply steering based on input and speed.
        /// </summary>
        private void ApplySteering()
        {
            if (InputX == 0)
            {
                return;
            }

            float speed = Velocity.magnitude;

            // Below 0.5 m/s the car cannot turn, so a parked car does not spin in place.
            if (speed > MinTurnSpeed)
            {
                float turnFactor = speedTurnFactor;

                if (type == TurnFactorType.Linear)
                {
                    // With minTurnFactorSpeed 90 km/h (25 m/s) and speedTurnFactor 3, a speed of
                    // 10 m/s gives (1 - 0.4) * 3 = 1.8, and 25 m/s or more is clamped to 0.2 * 3 =
                    // 0.6.
                    turnFactor = Mathf.Clamp(1f - (speed / minTurnFactorSpeedMs), minTurnFactor, 1f) * speedTurnFactor;
                }

                // Degrees per step, e.g. full steer, factor 1.8 and a 0.02 s step give 90 * 1.8 *
                // 0.02 = 3.24.
                float turningAngle = 90 * InputX * turnFactor * Time.fixedDeltaTime;

                Vector3 localVelocity = transform.InverseTransformDirection(Velocity);

                // While reversing, the turn is mirrored, as when backing a car up.
                if (localVelocity.z < 0)
                {
                    turningAngle = -turningAngle;
                }

                Quaternion localRotation = Quaternion.Euler(0, turningAngle, 0);

                rb.MoveRotation(rb.rotation * localRotation);

                // This uses raw traction, not the scaled value: 0.02 * 5 = 0.1, so a tenth of
                // sideways speed is removed per step.
                localVelocity.x = Mathf.Lerp(localVelocity.x, 0, Time.fixedDeltaTime * traction);

                Velocity = transform.TransformDirection(localVelocity);
            }
        }

        /// <summary>
        /// Apply traction forces to reduce lateral velocity.
        /// </summary>
        private void ApplyTraction()
        {
            Vector3 forwardVelocity = transform.forward * Vector3.Dot(Velocity, transform.forward);
            Vector3 lateralVelocity = transform.right * Vector3.Dot(Velocity, transform.right);

            // The rebuilt velocity keeps all forward speed and 10% of sideways speed; any part
            // along the car's up axis is not kept.
            Velocity = forwardVelocity + (lateralVelocity * 0.1f);

            // The impulse uses the sideways speed measured before the rewrite, e.g. tractionScaled
            // 0.05 pushes back 5% of it.
            rb.AddForce(rb.mass * tractionScaled * -lateralVelocity, ForceMode.Impulse);
        }

        /// <summary>
        /// Update the wheel visuals (rotation and steering).
        /// </summary>
        private void UpdateWheelVisuals()
        {
            // The sign comes from the last physics step's signed speed, so the wheels spin
            // backwards when reversing.
            int forwardDir = 1;

            if (currentSpeed < 0)
            {
                forwardDir = -1;
            }

            float travelDistance = Velocity.magnitude * Time.deltaTime;
            totalDistanceTraveled += travelDistance * forwardDir;
            // Degrees of spin: with radius 0.3 the circumference is about 1.885 m, so 3.77 m of
            // travel gives 720.
            float rotation = totalDistanceTraveled / circumference * 360;
            float steeringAngle = InputX * maxWheelTurnAngle;

            lastWheelAngle = steeringAngle;

            for (int i = 0; i < frontWheels.Count; i++)
            {
                frontWheels[i].localRotation = Quaternion.Euler(rotation, steeringAngle, 0);
            }

            for (int i = 0; i < rearWheels.Count; i++)
            {
                rearWheels[i].localRotation = Quaternion.Euler(rotation, 0, 0);
            }
        }

        /// <summary>
        /// Apply forces for movement, braking, or deceleration.
        /// </summary>
        private void ApplyVehicleForces()
        {
            currentSpeed = Vector3.Dot(Velocity, transform.forward);
            float speed = Velocity.magnitude;
            rb.linearDamping = IsGrounded ? 0 : airDrag;
            Vector3 force = Vector3.zero;

            if (IsGrounded)
            {
                // Braking means the throttle opposes motion, with a 0.1 m/s dead band so a nearly
                // stopped car goes straight to drive or reverse.
                isBraking = (InputY < 0 && currentSpeed > 0.1f) || (InputY > 0 && currentSpeed < -0.1f);

                if (InputY > 0)
                {
                    force = accelerationScaled * InputY * transform.forward;
                }
                else if (InputY < 0 && !isBraking)
                {
                    force = reverseScaled * InputY * transform.forward;
                }

                if (speed > 0.1f)
                {
                    if (isBraking)
                    {
                        // Stopping forward motion uses twice the brake force used to stop a
                        // reverse, e.g. brakeForce 15 gives 0.3 or 0.15 m/s per step.
                        float brakeFactor = currentSpeed > 0.1f ? 2f : 1f;
                        Vector3 antiVelocity = -Velocity.normalized;
                        force += (brakeForceScaled * brakeFactor) * antiVelocity;

                        if (IsHandbraking)
                        {
                            force += brakeForceScaled * HandBrakeRate * antiVelocity;
                        }
                    }
                    else if (Mathf.Abs(InputY) < 0.1f)
                    {
                        // Coasting on near-zero throttle slows the car along its full velocity.
                        force += -Velocity.normalized * decelerationScaled;
                    }
                }
            }

            // Multiplying by mass and applying an impulse turns force into a direct velocity
            // change, whatever the car's mass.
            rb.AddForce(force * rb.mass, ForceMode.Impulse);

            if (IsGrounded)
            {
                // The caps rescale the whole velocity, sideways and vertical parts included, e.g.
                // maxSpeed 90 km/h holds it at 25 m/s; the reverse cap applies only while
                // reversing, not while braking.
                if (InputY > 0 && currentSpeed > maxSpeedMs)
                {
                    Velocity = Velocity.normalized * maxSpeedMs;
                }
                else if (InputY < 0 && !isBraking && currentSpeed < -reverseSpeedMs)
                {
                    Velocity = Velocity.normalized * reverseSpeedMs;
                }
            }
        }

        private void InitParams()
        {
            // Converts km/h to m/s, e.g. 90 / 3.6 = 25.
            maxSpeedMs = maxSpeed / 3.6f;
            reverseSpeedMs = maxReverseSpeed / 3.6f;
            minTurnFactorSpeedMs = minTurnFactorSpeed / 3.6f;
            circumference = 2 * Mathf.PI * wheelRadius;

            accelerationScaled = acceleration / ScaleRate;
            reverseScaled = reverse / ScaleRate;
            brakeForceScaled = brakeForce / ScaleRate;
            decelerationScaled = deceleration / ScaleRate;
            tractionScaled = traction / ScaleRate;
        }

        #endregion

        #region Gizmos

        private void OnDrawGizmosSelected()
        {
            // Draw Raycast gizmo to visualize ground check
            Gizmos.color = IsGrounded ? Color.green : Color.red;
            Vector3 raycastOrigin = transform.position + groundCheckOffset;
            // The line points straight down in world space.
            Gizmos.DrawLine(raycastOrigin, raycastOrigin + (-Vector3.up * groundCheckDistance));
        }

        #endregion

        public enum TurnFactorType
        {
            Constant,
            Linear
        }
    }
}
