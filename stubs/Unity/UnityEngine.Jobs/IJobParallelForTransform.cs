// Stand-in for UnityEngine.Jobs.IJobParallelForTransform (Unity engine): such jobs run at once on the calling thread.
using Unity.Jobs;

namespace UnityEngine.Jobs
{
    public interface IJobParallelForTransform
    {
        void Execute(int index, TransformAccess transform);
    }

    public static class IJobParallelForTransformExtensions
    {
        // Runs every index now; destroyed transforms are skipped, as Unity. The handle is complete.
        public static JobHandle Schedule<T>(this T jobData, TransformAccessArray transforms, JobHandle dependsOn = default)
            where T : struct, IJobParallelForTransform
        {
            for (int i = 0; i < transforms.length; i++)
            {
                if (transforms[i])
                {
                    jobData.Execute(i, new TransformAccess(transforms[i]));
                }
            }

            return default;
        }
    }
}
