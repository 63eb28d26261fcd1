// Stand-in for Unity.Entities (Unity engine): just what this project calls.
using System.Collections;
using System.Collections.Generic;

namespace Unity.Entities
{
    public sealed class QueryEnumerable<T1> : QueryEnumerableBase<QueryEnumerable<T1>>, IEnumerable<T1>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1> WithEntityAccess() => new QueryEnumerableWithEntity<T1>(Desc);

        public IEnumerator<T1> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return QueryElement<T1>.Get(c, s);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1> : QueryEnumerableBase<QueryEnumerableWithEntity<T1>>, IEnumerable<(T1, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerable<T1, T2> : QueryEnumerableBase<QueryEnumerable<T1, T2>>, IEnumerable<(T1, T2)>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); QueryElement<T2>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1, T2> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2>(Desc);

        public IEnumerator<(T1, T2)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1, T2> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2>>, IEnumerable<(T1, T2, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, T2, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerable<T1, T2, T3> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3>>, IEnumerable<(T1, T2, T3)>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); QueryElement<T2>.AddTo(Desc); QueryElement<T3>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1, T2, T3> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3>(Desc);

        public IEnumerator<(T1, T2, T3)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1, T2, T3> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3>>, IEnumerable<(T1, T2, T3, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, T2, T3, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerable<T1, T2, T3, T4> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4>>, IEnumerable<(T1, T2, T3, T4)>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); QueryElement<T2>.AddTo(Desc); QueryElement<T3>.AddTo(Desc); QueryElement<T4>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1, T2, T3, T4> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4>(Desc);

        public IEnumerator<(T1, T2, T3, T4)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4>>, IEnumerable<(T1, T2, T3, T4, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, T2, T3, T4, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerable<T1, T2, T3, T4, T5> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4, T5>>, IEnumerable<(T1, T2, T3, T4, T5)>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); QueryElement<T2>.AddTo(Desc); QueryElement<T3>.AddTo(Desc); QueryElement<T4>.AddTo(Desc); QueryElement<T5>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1, T2, T3, T4, T5> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4, T5>(Desc);

        public IEnumerator<(T1, T2, T3, T4, T5)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), QueryElement<T5>.Get(c, s));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4, T5> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4, T5>>, IEnumerable<(T1, T2, T3, T4, T5, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, T2, T3, T4, T5, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), QueryElement<T5>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerable<T1, T2, T3, T4, T5, T6> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4, T5, T6>>, IEnumerable<(T1, T2, T3, T4, T5, T6)>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); QueryElement<T2>.AddTo(Desc); QueryElement<T3>.AddTo(Desc); QueryElement<T4>.AddTo(Desc); QueryElement<T5>.AddTo(Desc); QueryElement<T6>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6>(Desc);

        public IEnumerator<(T1, T2, T3, T4, T5, T6)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), QueryElement<T5>.Get(c, s), QueryElement<T6>.Get(c, s));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6>>, IEnumerable<(T1, T2, T3, T4, T5, T6, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, T2, T3, T4, T5, T6, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), QueryElement<T5>.Get(c, s), QueryElement<T6>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerable<T1, T2, T3, T4, T5, T6, T7> : QueryEnumerableBase<QueryEnumerable<T1, T2, T3, T4, T5, T6, T7>>, IEnumerable<(T1, T2, T3, T4, T5, T6, T7)>
    {
        internal QueryEnumerable() { QueryElement<T1>.AddTo(Desc); QueryElement<T2>.AddTo(Desc); QueryElement<T3>.AddTo(Desc); QueryElement<T4>.AddTo(Desc); QueryElement<T5>.AddTo(Desc); QueryElement<T6>.AddTo(Desc); QueryElement<T7>.AddTo(Desc); }

        public QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6, T7> WithEntityAccess() => new QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6, T7>(Desc);

        public IEnumerator<(T1, T2, T3, T4, T5, T6, T7)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), QueryElement<T5>.Get(c, s), QueryElement<T6>.Get(c, s), QueryElement<T7>.Get(c, s));
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6, T7> : QueryEnumerableBase<QueryEnumerableWithEntity<T1, T2, T3, T4, T5, T6, T7>>, IEnumerable<(T1, T2, T3, T4, T5, T6, T7, Entity)>
    {
        internal QueryEnumerableWithEntity(QueryDesc desc) : base(desc) { }

        public IEnumerator<(T1, T2, T3, T4, T5, T6, T7, Entity)> GetEnumerator()
        {
            foreach (var (c, s) in Slots()) yield return (QueryElement<T1>.Get(c, s), QueryElement<T2>.Get(c, s), QueryElement<T3>.Get(c, s), QueryElement<T4>.Get(c, s), QueryElement<T5>.Get(c, s), QueryElement<T6>.Get(c, s), QueryElement<T7>.Get(c, s), c.Entities[s]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static partial class SystemAPI
    {
        public static QueryEnumerable<T1> Query<T1>() => new QueryEnumerable<T1>();
        public static QueryEnumerable<T1, T2> Query<T1, T2>() => new QueryEnumerable<T1, T2>();
        public static QueryEnumerable<T1, T2, T3> Query<T1, T2, T3>() => new QueryEnumerable<T1, T2, T3>();
        public static QueryEnumerable<T1, T2, T3, T4> Query<T1, T2, T3, T4>() => new QueryEnumerable<T1, T2, T3, T4>();
        public static QueryEnumerable<T1, T2, T3, T4, T5> Query<T1, T2, T3, T4, T5>() => new QueryEnumerable<T1, T2, T3, T4, T5>();
        public static QueryEnumerable<T1, T2, T3, T4, T5, T6> Query<T1, T2, T3, T4, T5, T6>() => new QueryEnumerable<T1, T2, T3, T4, T5, T6>();
        public static QueryEnumerable<T1, T2, T3, T4, T5, T6, T7> Query<T1, T2, T3, T4, T5, T6, T7>() => new QueryEnumerable<T1, T2, T3, T4, T5, T6, T7>();
    }

    /// <summary>The filters a SystemAPI.Query takes before it is iterated, over a snapshot of its entities.</summary>
    public abstract class QueryEnumerableBase<TSelf> where TSelf : QueryEnumerableBase<TSelf>
    {
        internal readonly QueryDesc Desc;

        internal QueryEnumerableBase(QueryDesc desc = null)
        {
            Desc = desc ?? new QueryDesc();
        }

        internal IEnumerable<(Chunk, int)> Slots() => QueryElement.Slots(SystemData.Current, Desc);

        public TSelf WithOptions(EntityQueryOptions options)
        {
            Desc.Options = options;
            return (TSelf)this;
        }

        public TSelf WithAll<T1>() { Desc.Add(Desc.All, typeof(T1)); return (TSelf)this; }
        public TSelf WithAll<T1, T2>() { Desc.Add(Desc.All, typeof(T1), typeof(T2)); return (TSelf)this; }
        public TSelf WithAll<T1, T2, T3>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3)); return (TSelf)this; }
        public TSelf WithAll<T1, T2, T3, T4>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4)); return (TSelf)this; }
        /// <summary>
        /// The type only joins the required components here and its read-write access is not
        /// recorded, unlike Unity, where WithAllRW asks the query for read-write access to it.
        /// </summary>
        public TSelf WithAllRW<T1>() { Desc.Add(Desc.All, typeof(T1)); return (TSelf)this; }
        public TSelf WithAll<T1, T2, T3, T4, T5, T6>() { Desc.Add(Desc.All, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5), typeof(T6)); return (TSelf)this; }
        public TSelf WithAny<T1>() { Desc.Add(Desc.Any, typeof(T1)); return (TSelf)this; }
        public TSelf WithAny<T1, T2>() { Desc.Add(Desc.Any, typeof(T1), typeof(T2)); return (TSelf)this; }
        public TSelf WithNone<T1>() { Desc.Add(Desc.None, typeof(T1)); return (TSelf)this; }
        public TSelf WithNone<T1, T2>() { Desc.Add(Desc.None, typeof(T1), typeof(T2)); return (TSelf)this; }
        public TSelf WithNone<T1, T2, T3>() { Desc.Add(Desc.None, typeof(T1), typeof(T2), typeof(T3)); return (TSelf)this; }
        public TSelf WithDisabled<T1>() { Desc.Add(Desc.Disabled, typeof(T1)); return (TSelf)this; }
        public TSelf WithDisabled<T1, T2>() { Desc.Add(Desc.Disabled, typeof(T1), typeof(T2)); return (TSelf)this; }
        public TSelf WithDisabled<T1, T2, T3>() { Desc.Add(Desc.Disabled, typeof(T1), typeof(T2), typeof(T3)); return (TSelf)this; }
        public TSelf WithPresent<T1>() { Desc.Add(Desc.Present, typeof(T1)); return (TSelf)this; }
        /// <summary>
        /// As with WithAllRW, the read-write request is dropped and the type only joins the present
        /// set, while Unity records read-write access for it.
        /// </summary>
        public TSelf WithPresentRW<T1>() { Desc.Add(Desc.Present, typeof(T1)); return (TSelf)this; }
        public TSelf WithPresentRW<T1, T2>() { Desc.Add(Desc.Present, typeof(T1), typeof(T2)); return (TSelf)this; }
        public TSelf WithAbsent<T1>() { Desc.Add(Desc.Absent, typeof(T1)); return (TSelf)this; }
        public TSelf WithChangeFilter<T1>() { Desc.Add(Desc.Changed, typeof(T1)); return (TSelf)this; }
    }
}
