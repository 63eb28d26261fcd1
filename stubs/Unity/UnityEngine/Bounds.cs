// Stand-in for UnityEngine.Bounds (Unity engine): just what this project calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 size
        {
            get => extents * 2f;
            set => extents = value * 0.5f;
        }

        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point) => Encapsulate(new Bounds(point, Vector3.zero));

        public void Encapsulate(Bounds bounds)
        {
            Vector3 lo = min, hi = max, bl = bounds.min, bh = bounds.max;
            lo = new Vector3(Math.Min(lo.x, bl.x), Math.Min(lo.y, bl.y), Math.Min(lo.z, bl.z));
            hi = new Vector3(Math.Max(hi.x, bh.x), Math.Max(hi.y, bh.y), Math.Max(hi.z, bh.z));
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
}
