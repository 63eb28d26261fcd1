// Stand-in for UnityEngine.AnimationCurve (Unity engine): just what this project calls.
using System;

namespace UnityEngine
{
    [Serializable]
    public class AnimationCurve
    {
        private Keyframe[] _keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])_keys.Clone();
            set
            {
                _keys = value == null ? Array.Empty<Keyframe>() : (Keyframe[])value.Clone();
                Array.Sort(_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public int length => _keys.Length;

        // Cubic Hermite between the neighbouring keys; clamped to the end values outside them.
        public float Evaluate(float time)
        {
            if (_keys.Length == 0)
            {
                return 0f;
            }

            // Wrap modes are not applied: times outside the keys always clamp, as the engine's
            // default ClampForever does, whereas the engine's curve also honours preWrapMode and
            // postWrapMode, such as Loop and PingPong.
            if (time <= _keys[0].time)
            {
                return _keys[0].value;
            }

            int last = _keys.Length - 1;
            if (time >= _keys[last].time)
            {
                return _keys[last].value;
            }

            int i = 0;
            while (time >= _keys[i + 1].time)
            {
                i++;
            }

            Keyframe k0 = _keys[i], k1 = _keys[i + 1];
            float dt = k1.time - k0.time;
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent) || dt <= 0f)
            {
                return k0.value;
            }

            float s = (time - k0.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * k0.outTangent * dt
                + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * k1.inTangent * dt;
        }
    }
}
