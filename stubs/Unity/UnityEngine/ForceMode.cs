// Stand-in for UnityEngine.ForceMode (Unity engine): how Rigidbody.AddForce reads its vector.
namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Acceleration = 5,
        Impulse = 1,
        VelocityChange = 2
    }
}
