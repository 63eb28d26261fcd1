/*
 * Returns a Hooke's-law spring force, positive when compressed, with an optional damping term:
 * rest 0.5, length 0.4 and strength 1000 give 100.
 */
namespace Rentanix.DotsCity.Simulation.Mono
{
    public static class SpringMath 
    {
        public static float CalculateForce(float currentLength, float restLength, float strength)
        {
            return (restLength - currentLength) * strength;
        }

        public static float CalculateForceDamped(float currentLength, float lengthVelocity, float restLength, float strength, float damper)
        {
            float force = (restLength - currentLength) * strength;
            float damping = -(lengthVelocity * damper);
            force += damping;
            return force;
        }
    }
}
