/*
 * Samples an animation curve into a blob array, then checks that evaluating the array clamps below
 * 0 and above 1 and looks up values in between.
 */
using Rentanix.DotsCity.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace DotsCity.Tests.Core
{
    public class BlobCurveTests
    {
        private struct Curve
        {
            public BlobArray<float> Values;
        }

        [Fact]
        public void BlobCurveIsBuiltFromAnAnimationCurveAndEvaluatedClampedAtBothEnds()
        {
            // Both keys have tangent 10, which is the slope from (0, 0) to (1, 10), so the curve
            // is the straight line y = 10t.
            var samples = BlobCurveUtils.GenerateCurveArray(new AnimationCurve(new Keyframe(0, 0, 10, 10), new Keyframe(1, 10, 10, 10)), 11);
            using var builder = new BlobBuilder(Allocator.Temp);
            ref var root = ref builder.ConstructRoot<Curve>();
            var values = builder.Allocate(ref root.Values, samples.Length);
            for (int i = 0; i < samples.Length; i++) values[i] = samples[i];
            // The asset is allocated with Persistent memory, so it must be freed by the explicit
            // Dispose at the end.
            var curve = builder.CreateBlobAssetReference<Curve>(Allocator.Persistent);

            Assert.Equal(0f, BlobCurveUtils.Evaluate(ref curve.Value.Values, -1f), 3);
            // On that line, 0.37 would give 3.7. Expecting 3 to three places pins down a lookup
            // that returns one sample rather than blending its neighbours.
            Assert.Equal(3f, BlobCurveUtils.Evaluate(ref curve.Value.Values, 0.37f), 3);
            Assert.Equal(10f, BlobCurveUtils.Evaluate(ref curve.Value.Values, 1f), 3);
            Assert.Equal(10f, BlobCurveUtils.Evaluate(ref curve.Value.Values, 5f), 3);
            curve.Dispose();
        }
    }
}
