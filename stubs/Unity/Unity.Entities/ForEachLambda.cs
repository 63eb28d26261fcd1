// Stand-in for Unity.Entities (Unity engine): Entities.ForEach in a SystemBase, run at once on the calling thread.
namespace Unity.Entities
{
    public delegate void VI<T0>(in T0 t0);

    public readonly struct ForEachLambdaJobDescription
    {
        private readonly SystemBase system;

        internal ForEachLambdaJobDescription(SystemBase system)
        {
            this.system = system;
        }

        public ForEachLambdaJob<T0> ForEach<T0>(VI<T0> lambda) where T0 : struct, IComponentData => new ForEachLambdaJob<T0>(system, lambda);
    }

    public readonly struct ForEachLambdaJob<T0> where T0 : struct, IComponentData
    {
        private readonly SystemBase system;
        private readonly VI<T0> lambda;

        internal ForEachLambdaJob(SystemBase system, VI<T0> lambda)
        {
            this.system = system;
            this.lambda = lambda;
        }

        /// <summary>Calls the lambda once per entity that has an enabled T0.</summary>
        public void Run()
        {
            // Here Run builds the query and calls the lambda itself on this thread; in Unity, the
            // source generator replaces Entities.ForEach calls with generated code.
            var desc = new QueryDesc();
            var query = system.m_State.GetQuery(desc.Add(desc.All, typeof(T0)));

            foreach (var chunk in query.Data.Chunks())
            {
                var data = ((ComponentColumn<T0>)chunk.Column(TypeManager.Index<T0>())).Data;
                for (int slot = 0; slot < chunk.Count; slot++)
                {
                    if (query.Data.Matches(chunk, slot)) lambda(in data[slot]);
                }
            }
        }
    }
}
