// Stand-in for Unity.Entities (Unity engine): IJobEntity and IJobChunk, run at once on the calling thread.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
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
        /// <summary>
        /// Every Schedule and Run overload here runs the job at once on the calling thread, ignores
        /// dependsOn and returns a default handle; Unity schedules onto worker threads after
        /// dependsOn and returns a handle that must be completed.
        /// </summary>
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

                // The index counts only chunks that had a matching entity, so skipped chunks leave
                // no gap; Unity's unfilteredChunkIndex counts every chunk the query matched,
                // including those whose entities are all filtered out.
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
        private delegate void Invoker(object job, Chunk chunk, int slot, int entityIndex, int chunkIndex);

        private sealed class Plan
        {
            public Invoker Invoke;
            public QueryDesc Desc;
            public readonly List<int> Written = new List<int>();
        }

        private static readonly Dictionary<Type, Plan> plans = new Dictionary<Type, Plan>();

        private static Plan GetPlan(Type type)
        {
            lock (plans)
            {
                if (plans.TryGetValue(type, out var plan)) return plan;

                var execute = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Single(m => m.Name == "Execute");
                var desc = new QueryDesc();
                var job = Expression.Parameter(typeof(object));
                var chunk = Expression.Parameter(typeof(Chunk));
                var slot = Expression.Parameter(typeof(int));
                var entityIndex = Expression.Parameter(typeof(int));
                var chunkIndex = Expression.Parameter(typeof(int));
                var arguments = new List<Expression>();
                var written = new List<int>();

                foreach (var parameter in execute.GetParameters())
                {
                    var parameterType = parameter.ParameterType.IsByRef ? parameter.ParameterType.GetElementType() : parameter.ParameterType;

                    if (parameter.IsDefined(typeof(EntityIndexInQueryAttribute)) || parameter.IsDefined(typeof(ChunkIndexInQueryAttribute)))
                    {
                        arguments.Add(parameter.IsDefined(typeof(EntityIndexInQueryAttribute)) ? entityIndex : chunkIndex);
                        continue;
                    }

                    QueryElement.AddTo(desc, parameterType);
                    var info = parameterType == typeof(Entity) || parameterType.IsGenericType ? null : TypeManager.GetInfo(TypeManager.GetTypeIndex(parameterType));

                    if (info != null && info.Kind == TypeManager.Kind.Component)
                    {
                        if (parameter.ParameterType.IsByRef && !parameter.IsIn) written.Add(info.Index);

                        // The component's own storage element, so ref parameters write straight into it.
                        var column = Expression.Convert(Expression.Call(chunk, nameof(Chunk.Column), null, Expression.Constant(info.Index)), info.NewColumn().GetType());
                        arguments.Add(Expression.ArrayAccess(Expression.Field(column, "Data"), slot));
                    }
                    else
                    {
                        var reader = QueryElement.Reader(parameterType);
                        arguments.Add(Expression.Convert(Expression.Invoke(Expression.Constant(reader), chunk, slot), parameterType));
                    }
                }

                foreach (var attribute in type.GetCustomAttributes<WithAllAttribute>()) desc.Add(desc.All, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithNoneAttribute>()) desc.Add(desc.None, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithAnyAttribute>()) desc.Add(desc.Any, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithDisabledAttribute>()) desc.Add(desc.Disabled, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithPresentAttribute>()) desc.Add(desc.Present, attribute.Types);
                foreach (var attribute in type.GetCustomAttributes<WithOptionsAttribute>()) desc.Options |= attribute.Options;

                var call = Expression.Call(Expression.Unbox(job, type), execute, arguments);
                var invoke = Expression.Lambda<Invoker>(call, job, chunk, slot, entityIndex, chunkIndex).Compile();
                plan = new Plan { Invoke = invoke, Desc = desc };
                plan.Written.AddRange(written);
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
                    plan.Invoke(boxed, chunk, slot, entityIndex++, chunkIndex);
                }

                if (!any) continue;

                chunkIndex++;
                foreach (var type in plan.Written) system.World.EntityManager.Store.Changed(chunk.Column(type));
            }

            return default;
        }
    }
}
