// Stand-in for SD.LLBLGen.Pro.LinqSupportClasses (not served here): queryables that load the tables they read and evaluate in memory with SQL's null semantics, prefetch paths, async execution.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using SD.LLBLGen.Pro.ORMSupportClasses;

namespace SD.LLBLGen.Pro.LinqSupportClasses
{
    public class DataSource<T> : IOrderedQueryable<T>
    {
        public DataSource() { Expression = Expression.Constant(this); }
        internal DataSource(Expression expression) { Expression = expression; }

        public Type ElementType => typeof(T);
        public Expression Expression { get; }
        public IQueryProvider Provider => QueryProvider.Instance;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)QueryProvider.Run(Expression)).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    internal sealed class QueryProvider : IQueryProvider
    {
        public static readonly QueryProvider Instance = new QueryProvider();

        public IQueryable<T> CreateQuery<T>(Expression expression) => new DataSource<T>(expression);

        public IQueryable CreateQuery(Expression expression) => (IQueryable)Activator.CreateInstance(
            typeof(DataSource<>).MakeGenericType(expression.Type.GetInterfaces().Concat(new[] { expression.Type })
                .First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GetGenericArguments()[0]),
            BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { expression }, null);

        public TResult Execute<TResult>(Expression expression) => (TResult)Run(expression);
        public object Execute(Expression expression) => Run(expression);

        internal static object Run(Expression expression)
        {
            var rewriter = new Rewriter();
            var body = rewriter.Visit(expression);
            var result = Expression.Lambda<Func<object>>(Expression.Convert(body, typeof(object))).Compile()();
            if (result is IQueryable query) result = TypedList(query.ElementType, query);
            foreach (var path in rewriter.Paths) path.Apply(result as IEnumerable ?? new[] { result });
            return result;
        }

        internal static IList TypedList(Type type, IEnumerable items)
        {
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(type));
            foreach (var item in items) list.Add(item);
            return list;
        }

        private sealed class Rewriter : ExpressionVisitor
        {
            private readonly FetchContext _context = new FetchContext();
            public readonly List<IPathNode> Paths = new List<IPathNode>();

            protected override Expression VisitConstant(ConstantExpression node) =>
                node.Value is IQueryable q && q.Provider == Instance && q.Expression == node
                    ? Expression.Constant(Queryable.AsQueryable(TypedList(q.ElementType, _context.Load(q.ElementType))))
                    : node;

            protected override Expression VisitMethodCall(MethodCallExpression node)
            {
                if (node.Method.DeclaringType != typeof(QueryableExtensionMethods)) return base.VisitMethodCall(node);
                Paths.Add((IPathNode)((ConstantExpression)node.Arguments[1]).Value);
                return Visit(node.Arguments[0]);
            }

            protected override Expression VisitUnary(UnaryExpression node) => node.NodeType == ExpressionType.Quote
                ? Expression.Quote(NullSafe.Lambda((LambdaExpression)node.Operand))
                : base.VisitUnary(node);
        }
    }

    // Reads through a missing related entity: a comparison or boolean test is false (for that test only), a value is default.
    internal sealed class NullSafe : ExpressionVisitor
    {
        private readonly List<Expression> _guards;
        private NullSafe(List<Expression> guards) { _guards = guards; }

        internal static LambdaExpression Lambda(LambdaExpression lambda) => Expression.Lambda(lambda.Type,
            lambda.Body.Type == typeof(bool) ? Predicate(lambda.Body) : new NullSafe(null).Visit(lambda.Body), lambda.Parameters);

        internal static Func<T, TResult> Compile<T, TResult>(Expression<Func<T, TResult>> lambda) => (Func<T, TResult>)Lambda(lambda).Compile();

        private static bool IsLogical(Expression e) => e.NodeType == ExpressionType.AndAlso || e.NodeType == ExpressionType.OrElse;

        private static Expression Predicate(Expression e)
        {
            if (IsLogical(e))
            {
                var b = (BinaryExpression)e;
                return Expression.MakeBinary(e.NodeType, Predicate(b.Left), Predicate(b.Right));
            }
            if (e.NodeType == ExpressionType.Not && ((UnaryExpression)e).Operand is BinaryExpression n && IsLogical(n))
                return Predicate(Expression.MakeBinary(n.NodeType == ExpressionType.AndAlso ? ExpressionType.OrElse : ExpressionType.AndAlso,
                    Expression.Not(n.Left), Expression.Not(n.Right)));
            var guards = new List<Expression>();
            var test = new NullSafe(guards).Visit(e);
            return guards.Count == 0 ? test : Expression.Condition(guards.Aggregate(Expression.AndAlso), test, Expression.Constant(false));
        }

        public override Expression Visit(Expression node) =>
            _guards == null && node?.Type == typeof(bool) && (node is BinaryExpression || node is MethodCallExpression || node.NodeType == ExpressionType.Not)
                ? Predicate(node)
                : base.Visit(node);

        protected override Expression VisitLambda<T>(Expression<T> node) => Lambda(node);

        protected override Expression VisitMember(MemberExpression node)
        {
            var target = Visit(node.Expression);
            var read = node.Update(target);
            if (!(node.Expression is MemberExpression) || !typeof(EntityBase).IsAssignableFrom(node.Expression.Type)) return read;
            var present = Expression.ReferenceNotEqual(target, Expression.Constant(null, target.Type));
            if (_guards == null) return Expression.Condition(present, read, Expression.Default(node.Type));
            if (_guards.All(g => g.ToString() != present.ToString())) _guards.Add(present);
            return read;
        }
    }

    public interface IPathEdgeRootParser<TRoot>
    {
        IPathEdgeParser<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, IEnumerable<TDest>>> edge);
        IPathEdgeParser<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, TDest>> edge) where TDest : EntityBase;
    }

    public interface IPathEdgeParser<TRoot, TDest> : IPathEdgeRootParser<TRoot>
    {
        IPathEdgeParser<TRoot, TDest> FilterOn(Expression<Func<TDest, bool>> filter);
        IPathEdgeParser<TRoot, TDest> OrderBy(Expression<Func<TDest, object>> key);
        IPathEdgeParser<TRoot, TDest> SubPath(Func<IPathEdgeRootParser<TDest>, IPathEdgeRootParser<TDest>> subPath);
    }

    internal interface IPathNode
    {
        void Apply(IEnumerable entities);
    }

    internal sealed class PathRoot<TRoot> : IPathEdgeRootParser<TRoot>, IPathNode
    {
        private readonly List<IPathNode> _edges = new List<IPathNode>();

        public IPathEdgeParser<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, IEnumerable<TDest>>> edge) => Add<TDest>(edge.Compile());
        public IPathEdgeParser<TRoot, TDest> Prefetch<TDest>(Expression<Func<TRoot, TDest>> edge) where TDest : EntityBase => Add<TDest>(edge.Compile());

        private PathEdge<TRoot, TDest> Add<TDest>(Func<TRoot, object> read)
        {
            var edge = new PathEdge<TRoot, TDest>(this, read);
            _edges.Add(edge);
            return edge;
        }

        public void Apply(IEnumerable entities)
        {
            var roots = entities.OfType<TRoot>().Distinct().ToList();
            _edges.ForEach(e => e.Apply(roots));
        }
    }

    internal sealed class PathEdge<TRoot, TDest> : IPathEdgeParser<TRoot, TDest>, IPathNode
    {
        private readonly PathRoot<TRoot> _root;
        private readonly Func<TRoot, object> _read;
        private readonly List<Func<TDest, bool>> _filters = new List<Func<TDest, bool>>();
        private readonly List<Func<TDest, object>> _keys = new List<Func<TDest, object>>();
        private readonly PathRoot<TDest> _subPath = new PathRoot<TDest>();

        public PathEdge(PathRoot<TRoot> root, Func<TRoot, object> read)
        {
            _root = root;
            _read = read;
        }

        public IPathEdgeParser<TRoot, T> Prefetch<T>(Expression<Func<TRoot, IEnumerable<T>>> edge) => _root.Prefetch(edge);
        public IPathEdgeParser<TRoot, T> Prefetch<T>(Expression<Func<TRoot, T>> edge) where T : EntityBase => _root.Prefetch(edge);

        public IPathEdgeParser<TRoot, TDest> FilterOn(Expression<Func<TDest, bool>> filter)
        {
            _filters.Add(NullSafe.Compile(filter));
            return this;
        }

        public IPathEdgeParser<TRoot, TDest> OrderBy(Expression<Func<TDest, object>> key)
        {
            _keys.Add(NullSafe.Compile(key));
            return this;
        }

        public IPathEdgeParser<TRoot, TDest> SubPath(Func<IPathEdgeRootParser<TDest>, IPathEdgeRootParser<TDest>> subPath)
        {
            subPath(_subPath);
            return this;
        }

        /// <summary>
        /// Filters and sort keys are applied here in memory to each root's already loaded related
        /// collection, which is cleared and refilled with the kept children; LLBLGen Pro instead
        /// puts them into the SQL of the prefetch query.
        /// </summary>
        public void Apply(IEnumerable entities)
        {
            var reached = new List<TDest>();
            foreach (TRoot root in entities)
            {
                var related = _read(root);
                if (related is IList collection)
                {
                    var children = collection.Cast<TDest>().Where(c => _filters.All(f => f(c)));
                    if (_keys.Count > 0) children = _keys.Skip(1).Aggregate(children.OrderBy(_keys[0]), (o, k) => o.ThenBy(k));
                    var kept = children.ToList();
                    collection.Clear();
                    kept.ForEach(c => collection.Add(c));
                    reached.AddRange(kept);
                }
                else if (related is TDest single) reached.Add(single);
            }
            _subPath.Apply(reached);
        }
    }

    public static class QueryableExtensionMethods
    {
        private static IQueryable<T> Path<T>(IQueryable<T> source, PathRoot<T> path) => source;

        public static IQueryable<T> WithPath<T>(this IQueryable<T> source, Func<IPathEdgeRootParser<T>, IPathEdgeRootParser<T>> edgeSpecifier)
        {
            var path = new PathRoot<T>();
            edgeSpecifier(path);
            return source.Provider.CreateQuery<T>(Expression.Call(
                ((Func<IQueryable<T>, PathRoot<T>, IQueryable<T>>)Path).Method, source.Expression, Expression.Constant(path)));
        }

        /// <summary>
        /// Both overloads return the query unchanged, so nothing is cached; LLBLGen Pro keeps the
        /// fetched result set in the registered ResultsetCache.
        /// </summary>
        public static IQueryable<T> CacheResultset<T>(this IQueryable<T> source) => source;
        public static IQueryable<T> CacheResultset<T>(this IQueryable<T> source, TimeSpan duration) => source;

        /// <summary>
        /// The token only reaches Task.Run, so it can stop the query before it starts but not while
        /// rows are read; the query runs synchronously on a pool thread, where LLBLGen Pro uses
        /// asynchronous database calls.
        /// </summary>
        public static Task<TCollection> ExecuteAsync<TCollection>(this IQueryable source, CancellationToken cancellationToken = default)
            where TCollection : IEntityCollection, new() => Task.Run(() =>
        {
            var collection = new TCollection();
            foreach (var entity in source) collection.Add(entity);
            return collection;
        }, cancellationToken);

        public static Task<IEnumerable<T>> ExecuteAsync<T>(this IQueryable<T> source) => Task.Run(() => (IEnumerable<T>)source.ToList());
        public static Task<T[]> ToArrayAsync<T>(this IQueryable<T> source) => Task.Run(() => source.ToArray());
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => Task.Run(() => source.FirstOrDefault());
        public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) => Task.Run(() => source.FirstOrDefault(predicate));
        public static Task<T> FirstAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) => Task.Run(() => source.First(predicate));
    }
}
