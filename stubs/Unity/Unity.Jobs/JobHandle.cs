// Stand-in for Unity.Jobs (Unity engine): jobs run synchronously when scheduled, so every handle is complete.
namespace Unity.Jobs
{
    public struct JobHandle
    {
        // Nothing is pending: the job already ran when it was scheduled.
        public void Complete()
        {
        }

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1) => default;

        public static JobHandle CombineDependencies(JobHandle job0, JobHandle job1, JobHandle job2) => default;
    }
}
