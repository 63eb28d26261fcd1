// Stand-in for Unity.Jobs (Unity engine): just what this project calls.
namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public static class IJobExtensions
    {
        // Runs the job at once on the calling thread; the returned handle is complete.
        public static JobHandle Schedule<T>(this T jobData, JobHandle dependsOn = default) where T : struct, IJob
        {
            dependsOn.Complete();
            jobData.Execute();
            return default;
        }
    }
}
