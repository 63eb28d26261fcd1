// Stand-in for UnityEngine.Rigidbody (Unity engine): a body moved by forces and gravity in the physics step, kept out of
// the colliders of other objects by the corners of its box colliders. The centre of mass is the object's pivot.
using System;

namespace UnityEngine
{
    public class Rigidbody : Component
    {
        private Vector3 velocityChange;
        private Vector3 angularVelocityChange;
        private Quaternion? moveRotation;
        private (Vector3 position, Quaternion rotation)? movePose;
        // Unity's default angular drag.
        private const float AngularDamping = 0.05f;

        public Rigidbody()
        {
            Physics.bodies.Add(this);
        }

        // A copy (Instantiate) is a body of the physics step too.
        internal override Object Clone()
        {
            var copy = base.Clone();
            Physics.bodies.Add((Rigidbody)copy);
            return copy;
        }

        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public Vector3 linearVelocity { get; set; }
        // A kinematic body is left where it is placed: the physics step does not move it.
        public bool isKinematic { get; set; }
        internal Vector3 angularVelocity { get; set; }

        internal Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // Taken at the next physics step, as Unity does.
        public void MoveRotation(Quaternion rot) => moveRotation = rot;

        // Taken at the next physics step: the body is placed there instead of moving by its velocity that step.
        public void Move(Vector3 position, Quaternion rotation) => movePose = (position, rotation);

        // A kinematic body is still placed by Move.
        internal bool HasMove => movePose.HasValue;

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => velocityChange += mode switch
        {
            ForceMode.Force => force * (Time.fixedDeltaTime / mass),
            ForceMode.Acceleration => force * Time.fixedDeltaTime,
            ForceMode.Impulse => force / mass,
            _ => force
        };

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            AddForce(force, mode);
            Vector3 torque = Vector3.Cross(position - this.position, force);
            if (mode == ForceMode.Force || mode == ForceMode.Impulse)
            {
                // Through the inverse inertia of the body's box (a 1 m sphere without one), in its own axes.
                var box = GetComponent<BoxCollider>();
                Vector3 s = box == null ? Vector3.zero : Vector3.Scale(box.size, transform.lossyScale);
                Vector3 local = Quaternion.Inverse(rotation) * torque * (mode == ForceMode.Force ? Time.fixedDeltaTime : 1f);
                torque = rotation * new Vector3(local.x / Inertia(s.y, s.z), local.y / Inertia(s.x, s.z), local.z / Inertia(s.x, s.y));
            }

            angularVelocityChange += torque;
        }

        private float Inertia(float a, float b) => a == 0f && b == 0f ? 0.1f * mass : mass * (a * a + b * b) / 12f;

        internal void Step(float dt)
        {
            if (movePose.HasValue)
            {
                (position, rotation) = movePose.Value;
                movePose = null;
                velocityChange = angularVelocityChange = Vector3.zero;
                return;
            }

            if (moveRotation.HasValue)
            {
                rotation = moveRotation.Value;
                moveRotation = null;
            }

            Vector3 dv = velocityChange, dw = angularVelocityChange;
            velocityChange = angularVelocityChange = Vector3.zero;
            linearVelocity = (linearVelocity + dv + Physics.gravity * dt) * Math.Max(0f, 1f - linearDamping * dt);
            angularVelocity = (angularVelocity + dw) * Math.Max(0f, 1f - AngularDamping * dt);
            position += linearVelocity * dt;
            float speed = angularVelocity.magnitude, half = speed * dt * 0.5f;
            if (half > 0f)
            {
                Vector3 axis = angularVelocity / speed * MathF.Sin(half);
                rotation = (new Quaternion(axis.x, axis.y, axis.z, MathF.Cos(half)) * rotation).normalized;
            }

            ResolveContacts();
        }

        // Each corner inside another object's collider is pushed out through its nearest face, and the velocity into
        // that face is removed.
        private void ResolveContacts()
        {
            foreach (var box in GetComponents<BoxCollider>())
            {
                for (int i = 0; i < 8; i++)
                {
                    foreach (var other in Physics.colliders)
                    {
                        if (!other.destroyed && other.attachedRigidbody != this && other.gameObject.activeInHierarchy &&
                            other.Contains(box.Corner(i), out var normal, out var depth))
                        {
                            position += normal * depth;
                            float into = Vector3.Dot(linearVelocity, normal);
                            if (into < 0f)
                            {
                                linearVelocity -= normal * into;
                            }
                        }
                    }
                }
            }
        }
    }
}
