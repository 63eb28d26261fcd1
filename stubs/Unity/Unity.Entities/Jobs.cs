// Stand-in for Unity.Entities (Unity engine): IJobEntity and IJobChunk, run at once on the calling thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Unity.Burst.Intrinsics;
using Unity.Jobs;

namespace Unity.Entities
{
    public interface IJobEntity { }

    public interface IJobChunk
    {
        void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask);
    }

    public static class JobEntityExtensions
    {
        public static JobHandle Schedule<T>(this T job, JobHandle dependsOn = default) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle Schedule<T>(this T job, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobEntity => JobEntityRunner.Run(job, query);
        public static JobHandle ScheduleParallel<T>(this T job, JobHandle dependsOn = default) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle ScheduleParallel<T>(this T job, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobEntity => JobEntityRunner.Run(job, query);
        public static JobHandle ScheduleByRef<T>(this T job, JobHandle dependsOn = default) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static JobHandle ScheduleByRef<T>(this T job, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobEntity => JobEntityRunner.Run(job, query);
        public static void Run<T>(this T job) where T : struct, IJobEntity => JobEntityRunner.Run(job, null);
        public static void Run<T>(this T job, EntityQuery query) where T : struct, IJobEntity => JobEntityRunner.Run(job, query);
    }

    public static class JobChunkExtensions
    {
        public static JobHandle Schedule<T>(this T job, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk => RunChunks(job, query);
        public static JobHandle ScheduleParallel<T>(this T job, EntityQuery query, JobHandle dependsOn = default) where T : struct, IJobChunk => RunChunks(job, query);
        public static void Run<T>(this T job, EntityQuery query) where T : struct, IJobChunk => RunChunks(job, query);

        /// <summary>Calls Execute once per matching chunk, with a mask of the entities that pass the query's enabled-bit rules.</summary>
        private static JobHandle RunChunks<T>(T job, EntityQuery query) where T : struct, IJobChunk
        {
            int index = 0;
            foreach (var chunk in query.Data.Chunks())
            {
                ulong low = 0, high = 0;
                for (int i = 0; i < chunk.Count; i++)
                {
                    if (!query.Data.Matches(chunk, i)) continue;
                    if (i < 64) low |= 1UL << i;
                    else high |= 1UL << (i - 64);
                }

                if (low == 0 && high == 0) continue;

                job.Execute(new ArchetypeChunk(chunk), index++, !AllSet(chunk.Count, low, high), new v128 { ULong0 = low, ULong1 = high });
            }

            return default;
        }

        private static bool AllSet(int count, ulong low, ulong high)
        {
            for (int i = 0; i < count; i++)
            {
                if (((i < 64 ? low >> i : high >> (i - 64)) & 1) == 0) return false;
            }

            return true;
        }
    }

    /// <summary>Finds a job's Execute by reflection, builds its query from the parameters and the With attributes, and calls it once per matching entity.</summary>
    internal static class JobEntityRunner
    {
        private sealed class Plan
        {
            public MethodInfo Execute;
            public ParameterInfo[] Parameters;
            public Func<Chunk, int, object>[] Readers;
            public int[] WriteBack;
            public QueryDesc Desc;
        }

        private static readonly Dictionary<Type, Plan> plans = new Dictionary<Type, Plan>();

        private static Plan GetPlan(Type type)
        {
            lock (plans)
            {
                if (plans.TryGetValue(type, out var plan)) return plan;

                var execute = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "Execute");
                var parameters = execute.GetParameters();
                var desc = new QueryDesc();
                var readers = new Func<Chunk, int, object>[parameters.Length];
                var writeBack = new List<int>();

                for (int i = 0; i < parameters.Length; i++)
                {
                    var parameter = parameters[i];
                    var parameterType = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;

                    if (parameter.IsDefined(typeof(EntityIndexInQueryAttribute)) || parameter.IsDefined(typeof(ChunkIndexInQueryAttribute)))
                    {
                        continue;
                    }

                    QueryElement.AddTo(desc, parameterType);
                    readers[i] = QueryElement.Reader(parameterType);

                    if (parameter.ParameterType.IsByRef && !parameter.IsIn && parameterType != typeof(Entity) && !parameterType.IsGenericType)
                    {
                        writeBack.Add(i);
                    }
                }

                foreach (var attribute in type.GetCustomAttributes<WithAllAttribute>()) desc.Add(desc.All, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithNoneAttribute>()) desc.Add(desc.None, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithAnyAttribute>()) desc.Add(desc.Any, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithDisabledAttribute>()) desc.Add(desc.Disabled, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithPresentAttribute>()) desc.Add(desc.Present, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithOptionsAttribute>()) desc.Options |= attribute.Options;

                plan = new Plan { Execute = execute, Parameters = parameters, Readers = readers, WriteBack = writeBack.ToArray(), Desc = desc };
                plans[type] = plan;
                return plan;
            }
        }

        internal static JobHandle Run<T>(T job, EntityQuery? given) where T : struct, IJobEntity
        {
            var plan = GetPlan(typeof(T));
            var system = SystemData.Current ?? throw new InvalidOperationException("An IJobEntity is scheduled from a system's OnUpdate.");
            var query = given ?? system.GetQuery(plan.Desc);
            object boxed = job;
            int entityIndex = 0;
            int chunkIndex = 0;

            foreach (var chunk in query.Data.Chunks())
            {
                bool any = false;
                for (int slot = 0; slot < chunk.Count; slot++)
                {
                    if (!query.Data.Matches(chunk, slot)) continue;
                    any = true;

                    var args = new object[plan.Parameters.Length];
                    for (int i = 0; i < args.Length; i++)
                    {
                        args[i] = plan.Readers[i] != null
                            ? plan.Readers[i](chunk, slot)
                            : plan.Parameters[i].IsDefined(typeof(EntityIndexInQueryAttribute)) ? entityIndex : chunkIndex;
                    }

                    plan.Execute.Invoke(boxed, args);

                    foreach (int i in plan.WriteBack)
                    {
                        var type = plan.Parameters[i].ParameterType.GetElementType();
                        chunk.Column(TypeManager.GetTypeIndex(type)).Set(slot, args[i]);
                    }

                    entityIndex++;
                }

                if (any) chunkIndex++;
            }

            return default;
        }
    }
}
