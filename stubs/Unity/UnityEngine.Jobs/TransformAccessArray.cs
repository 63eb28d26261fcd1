// Stand-in for UnityEngine.Jobs.TransformAccessArray (Unity engine): the Transforms a transform job runs over.
using System;
using System.Collections.Generic;

namespace UnityEngine.Jobs
{
    public struct TransformAccessArray : IDisposable
    {
        private List<Transform> _transforms;

        /// <summary>
        /// desiredJobCount is ignored here; in the engine it sets how many jobs the work is spread
        /// across.
        /// </summary>
        public TransformAccessArray(Transform[] transforms, int desiredJobCount = -1)
        {
            _transforms = new List<Transform>(transforms);
        }

        public TransformAccessArray(int capacity, int desiredJobCount = -1)
        {
            _transforms = new List<Transform>(capacity);
        }

        public int length => _transforms.Count;

        public Transform this[int index]
        {
            get => _transforms[index];
            set => _transforms[index] = value;
        }

        public void Add(Transform transform) => _transforms.Add(transform);

        public void Dispose() => _transforms = null;
    }
}
