// Stand-in for UnityEngine.Jobs.TransformAccess (Unity engine): a job's view of one Transform, writing through to it.
namespace UnityEngine.Jobs
{
    /// <summary>
    /// Unlike Unity's TransformAccess, which also offers localScale, isValid and matrices, this
    /// stub gives only position and rotation, world and local.
    /// </summary>
    public struct TransformAccess
    {
        private readonly Transform _transform;

        internal TransformAccess(Transform transform)
        {
            _transform = transform;
        }

        public Vector3 position
        {
            get => _transform.position;
            set => _transform.position = value;
        }

        public Quaternion rotation
        {
            get => _transform.rotation;
            set => _transform.rotation = value;
        }

        public Vector3 localPosition
        {
            get => _transform.localPosition;
            set => _transform.localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _transform.localRotation;
            set => _transform.localRotation = value;
        }
    }
}
