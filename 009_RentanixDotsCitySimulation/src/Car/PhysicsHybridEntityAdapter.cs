using Rentanix.DotsCity.Core;
using Rentanix.DotsCity.Hybrid.Core;
using Unity.Entities;
using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// The hull of a car driven by its own (PhysX) physics. While the physics is on
    /// (FullEnabled) the GameObject drives and the entity follows; while it is off (Disabled) the
    /// entity places the GameObject. With CullPhysics the physics is on only while the car is
    /// visible.
    /// </summary>
    public class PhysicsHybridEntityAdapter : MonoBehaviour, IVehicleEntityRef
    {
        public enum PhysicsState { Disabled, FullEnabled }

        [Tooltip("Physics only runs while the car is visible")]
        [SerializeField] private bool cullPhysics = true;

        private CullState cullState = CullState.Uninitialized;
        private Rigidbody rb;

        public bool CullPhysics => cullPhysics;

        public PhysicsState CurrentPhysicsState { get; private set; }

        public Entity RelatedEntity { get; private set; }

        public bool Enabled => isActiveAndEnabled;

        public Transform Transform => transform;

        public Vector3 Velocity => rb != null ? rb.linearVelocity : Vector3.zero;

        public void Initialize(Entity entity)
        {
            RelatedEntity = entity;
            rb = GetComponent<Rigidbody>();
            cullState = CullState.Uninitialized;
            SetPhysicsState(CullState.Uninitialized);
        }

        /// <summary>
        /// Physics on for a car in view of the camera, else off.
        /// </summary>
        public void SetPhysicsState(CullState state)
        {
            CurrentPhysicsState = state == CullState.Visible || state == CullState.InViewOfCamera ? PhysicsState.FullEnabled : PhysicsState.Disabled;

            if (TryGetComponent(out PhysicsSwitcher physicsSwitcher))
            {
                physicsSwitcher.SwitchPhysics(CurrentPhysicsState == PhysicsState.FullEnabled);
            }
        }

        /// <summary>
        /// True when the cull state changed since the last call; with CullPhysics the physics
        /// then follows it.
        /// </summary>
        public bool CheckCullState(CullState state)
        {
            if (cullState == state)
            {
                return false;
            }

            cullState = state;

            if (cullPhysics)
            {
                SetPhysicsState(state);
            }

            return true;
        }
    }
}
