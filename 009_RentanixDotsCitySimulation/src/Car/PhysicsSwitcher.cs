using UnityEngine;

namespace Rentanix.DotsCity.Simulation.Car
{
    /// <summary>
    /// Turns the car's own physics on and off: with it off the body is kinematic and the entity
    /// places the car.
    /// </summary>
    public class PhysicsSwitcher : MonoBehaviour
    {
        public void SwitchPhysics(bool isEnabled)
        {
            if (TryGetComponent(out Rigidbody rigidbody))
            {
                rigidbody.isKinematic = !isEnabled;

                if (!isEnabled)
                {
                    rigidbody.linearVelocity = Vector3.zero;
                }
            }
        }
    }
}
