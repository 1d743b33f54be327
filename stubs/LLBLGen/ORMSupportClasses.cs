// Stand-in for SD.LLBLGen.Pro.ORMSupportClasses and DQE.SqlServer (not served here): SelfServicing entities, collections, predicates, UnitOfWork and transactions over PostgreSQL (Npgsql).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Npgsql;

namespace SD.LLBLGen.Pro.ORMSupportClasses
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
        public TableAttribute(string name, string primaryKey) { Name = name; PrimaryKey = primaryKey; }
        public string Name { get; }
        public string PrimaryKey { get; }
    }

    public static class DbUtils
    {
        private static string _connectionString;

        public static string ConnectionString
        {
            get => _connectionString ?? System.Configuration.ConfigurationManager.AppSettings["Main.ConnectionString"];
            set => _connectionString = value;
        }

        internal static string Quote(string name) => "\"" + name + "\"";

        internal static NpgsqlConnection Open()
        {
            var connection = new NpgsqlConnection(ConnectionString);
            connection.Open();
            return connection;
        }

        internal static T Run<T>(TransactionBase transaction, Func<NpgsqlCommand, string> build, Func<NpgsqlCommand, T> execute)
        {
            var connection = transaction?.Connection ?? Open();
            try
            {
                using (var cmd = new NpgsqlCommand { Connection = connection, Transaction = transaction?.Tx })
                {
                    cmd.CommandText = build(cmd);
                    if (DynamicQueryEngineBase.Switch.TraceVerbose)
                        Trace.WriteLine("Query: " + cmd.CommandText + string.Concat(cmd.Parameters.Select(p => $"\n\tParameter: {p.ParameterName} = {p.Value}")), "DQE");
                    return execute(cmd);
                }
            }
            finally
            {
                if (transaction == null) connection.Dispose();
            }
        }

        internal static int Execute(TransactionBase transaction, Func<NpgsqlCommand, string> build) => Run(transaction, build, c => c.ExecuteNonQuery());

        public static int ExecuteProcedure(string name) => Execute(null, c => $"CALL {Quote(name)}()");

        internal static string Param(NpgsqlCommand cmd, object value)
        {
            var name = "@p" + cmd.Parameters.Count;
            cmd.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return name;
        }

        internal static string Where(NpgsqlCommand cmd, IPredicate filter) => filter == null ? "" : " WHERE " + filter.ToSql(cmd);

        internal static List<Dictionary<string, object>> Rows(NpgsqlCommand cmd)
        {
            var rows = new List<Dictionary<string, object>>();
            using (var reader = cmd.ExecuteReader())
                while (reader.Read())
                {
                    var row = new Dictionary<string, object>();
                    for (var i = 0; i < reader.FieldCount; i++)
                        row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                    rows.Add(row);
                }
            return rows;
        }

        internal static object Convert(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return value == null || type.IsInstanceOfType(value) ? value : System.Convert.ChangeType(value, type);
        }

        internal static T InTransaction<T>(TransactionBase transaction, Func<TransactionBase, T> work)
        {
            if (transaction != null) return work(transaction);
            using (var own = new TransactionBase(IsolationLevel.ReadCommitted, "auto"))
            {
                var result = work(own);
                own.Commit();
                return result;
            }
        }
    }

    internal sealed class EntityInfo
    {
        private static readonly ConcurrentDictionary<Type, EntityInfo> All = new ConcurrentDictionary<Type, EntityInfo>();
        public readonly Type Type;
        public readonly string Table, PrimaryKey;

        private EntityInfo(Type type)
        {
            var table = type.GetCustomAttribute<TableAttribute>();
            Type = type;
            Table = DbUtils.Quote(new NpgsqlConnectionStringBuilder(DbUtils.ConnectionString).Database) + ".\"public\"." + DbUtils.Quote(table.Name);
            PrimaryKey = table.PrimaryKey;
        }

        public static EntityInfo Get(Type type) => All.GetOrAdd(type, t => new EntityInfo(t));

        public List<Dictionary<string, object>> Rows(IPredicate filter) =>
            DbUtils.Run(null, c => "SELECT * FROM " + Table + DbUtils.Where(c, filter), DbUtils.Rows);

        public List<EntityBase> Select(IPredicate filter, FetchContext context = null) => Rows(filter).Select(row =>
        {
            var entity = (EntityBase)Activator.CreateInstance(Type);
            entity.Load(row);
            entity.Context = context;
            return entity;
        }).ToList();

        public string Assignments(NpgsqlCommand cmd, EntityBase values) =>
            string.Join(", ", values.Changed.Select(f => DbUtils.Quote(f) + " = " + DbUtils.Param(cmd, values.Fields[f])));

        public int Save(EntityBase entity, TransactionBase transaction)
        {
            if (entity.IsNew)
            {
                var fields = entity.Changed.ToList();
                entity.Load(DbUtils.Run(transaction, c => "INSERT INTO " + Table + (fields.Count == 0 ? " DEFAULT VALUES" :
                    $" ({string.Join(", ", fields.Select(DbUtils.Quote))}) VALUES ({string.Join(", ", fields.Select(f => DbUtils.Param(c, entity.Fields[f])))})") +
                    " RETURNING *", DbUtils.Rows)[0]);
                return 1;
            }
            if (!entity.IsDirty) return 0;
            var count = DbUtils.Execute(transaction, c => $"UPDATE {Table} SET {Assignments(c, entity)} WHERE {(new EntityField(PrimaryKey) == entity.PrimaryKeyValue).ToSql(c)}");
            entity.Changed.Clear();
            return count;
        }

        public int Delete(EntityBase entity, TransactionBase transaction) => entity.IsNew ? 0 :
            DbUtils.Execute(transaction, c => $"DELETE FROM {Table} WHERE {(new EntityField(PrimaryKey) == entity.PrimaryKeyValue).ToSql(c)}");
    }

    internal interface ITransactionalElement
    {
        TransactionBase Transaction { get; set; }
    }

    public abstract class EntityBase : ITransactionalElement
    {
        internal Dictionary<string, object> Fields = new Dictionary<string, object>();
        internal readonly HashSet<string> Changed = new HashSet<string>();
        private readonly Dictionary<string, (object Key, object Value)> _related = new Dictionary<string, (object, object)>();
        internal FetchContext Context;

        protected EntityBase() { }

        protected EntityBase(object primaryKey)
        {
            var row = Info.Rows(new EntityField(Info.PrimaryKey) == primaryKey).FirstOrDefault();
            if (row != null) Load(row);
        }

        TransactionBase ITransactionalElement.Transaction { get; set; }
        internal TransactionBase Transaction => ((ITransactionalElement)this).Transaction;
        internal EntityInfo Info => EntityInfo.Get(GetType());
        internal object PrimaryKeyValue => Fields.TryGetValue(Info.PrimaryKey, out var v) ? v : null;
        public bool IsNew { get; private set; } = true;
        public bool IsDirty => Changed.Count > 0;

        internal void Load(Dictionary<string, object> row)
        {
            Fields = row;
            Changed.Clear();
            IsNew = false;
        }

        protected T GetValue<T>([CallerMemberName] string name = null) =>
            Fields.TryGetValue(name, out var v) && v != null ? (T)DbUtils.Convert(v, typeof(T)) : default;

        protected void SetValue(object value, [CallerMemberName] string name = null)
        {
            if (!IsNew && Equals(Fields.TryGetValue(name, out var old) ? old : null, value)) return;
            Fields[name] = value;
            Changed.Add(name);
        }

        protected T GetRelated<T>(string foreignKey, [CallerMemberName] string name = null) where T : EntityBase
        {
            var key = Fields.TryGetValue(foreignKey, out var k) ? k : null;
            if (key == null) return null;
            if (_related.TryGetValue(name, out var r) && Equals(r.Key, key)) return (T)r.Value;
            var info = EntityInfo.Get(typeof(T));
            var entity = (T)(Context != null ? Context.Find(typeof(T), key) : info.Select(new EntityField(info.PrimaryKey) == key).FirstOrDefault());
            _related[name] = (key, entity);
            return entity;
        }

        protected void SetRelated(EntityBase value, string foreignKey, [CallerMemberName] string name = null)
        {
            SetValue(value?.PrimaryKeyValue, foreignKey);
            _related[name] = (value?.PrimaryKeyValue, value);
        }

        protected T GetRelatedCollection<T>(string foreignKey, [CallerMemberName] string name = null) where T : IEntityCollection, new()
        {
            if (_related.TryGetValue(name, out var r)) return (T)r.Value;
            var collection = new T();
            var key = PrimaryKeyValue;
            if (key != null)
                foreach (var e in Context?.Children(collection.EntityType, foreignKey, key) ??
                                  EntityInfo.Get(collection.EntityType).Select(new EntityField(foreignKey) == key))
                    collection.Add(e);
            _related[name] = (key, collection);
            return collection;
        }

        public bool Save() => Info.Save(this, Transaction) >= 0;

        /// <summary>
        /// Runs the synchronous Save on a pool thread rather than with asynchronous database calls
        /// as LLBLGen Pro does.
        /// </summary>
        public Task<bool> SaveAsync() => Task.Run(() => Save());
    }

    public interface IEntityCollection : IList
    {
        Type EntityType { get; }
    }

    public abstract class EntityCollectionBase<T> : List<T>, IEntityCollection, ITransactionalElement, IDisposable where T : EntityBase
    {
        protected EntityCollectionBase() { }
        protected EntityCollectionBase(IEnumerable<T> entities) : base(entities) { }

        private static EntityInfo Info => EntityInfo.Get(typeof(T));
        public Type EntityType => typeof(T);
        TransactionBase ITransactionalElement.Transaction { get; set; }
        private TransactionBase Transaction => ((ITransactionalElement)this).Transaction;

        public bool GetMulti(IPredicate filter)
        {
            Clear();
            AddRange(Info.Select(filter).Cast<T>());
            return true;
        }

        public int GetDbCount() => DbUtils.Run(Transaction, c => "SELECT COUNT(*) FROM " + Info.Table, c => System.Convert.ToInt32(c.ExecuteScalar()));

        public Task<int> SaveMultiAsync() => Task.Run(() => DbUtils.InTransaction(Transaction, t => this.ToList().Sum(e => e.Info.Save(e, t))));

        public Task<int> DeleteMultiAsync(IPredicate filter) =>
            Task.Run(() => DbUtils.Execute(Transaction, c => "DELETE FROM " + Info.Table + DbUtils.Where(c, filter)));

        public Task<int> UpdateMultiAsync(T values, IPredicate filter) => Task.Run(() => values.IsDirty
            ? DbUtils.Execute(Transaction, c => $"UPDATE {Info.Table} SET {Info.Assignments(c, values)}{DbUtils.Where(c, filter)}")
            : 0);

        public void Dispose() => Clear();
    }

    public interface IPredicate
    {
        string ToSql(NpgsqlCommand cmd);
    }

    public sealed class Predicate : IPredicate
    {
        private readonly Func<NpgsqlCommand, string> _sql;
        internal Predicate(Func<NpgsqlCommand, string> sql) { _sql = sql; }
        public string ToSql(NpgsqlCommand cmd) => _sql(cmd);
        public static Predicate operator &(Predicate a, Predicate b) => new Predicate(c => $"({a.ToSql(c)} AND {b.ToSql(c)})");
        public static Predicate operator |(Predicate a, Predicate b) => new Predicate(c => $"({a.ToSql(c)} OR {b.ToSql(c)})");
    }

#pragma warning disable CS0660, CS0661
    public sealed class EntityField
    {
        private readonly string _column;
        public EntityField(string name) { _column = DbUtils.Quote(name); }

        private Predicate Compare(string op, object value) => new Predicate(c =>
            value == null || value is DBNull ? _column + (op == "=" ? " IS NULL" : " IS NOT NULL")
            : value is Array && !(value is byte[]) ? (op == "=" ? "" : "NOT ") + _column + " = ANY(" + DbUtils.Param(c, value) + ")"
            : _column + " " + op + " " + DbUtils.Param(c, value));

        public static Predicate operator ==(EntityField f, object value) => f.Compare("=", value);
        public static Predicate operator !=(EntityField f, object value) => f.Compare("<>", value);
        public static Predicate operator >=(EntityField f, object value) => f.Compare(">=", value);
        public static Predicate operator <=(EntityField f, object value) => f.Compare("<=", value);
    }
#pragma warning restore CS0660, CS0661

    public class TransactionBase : IDisposable
    {
        private readonly List<ITransactionalElement> _participants = new List<ITransactionalElement>();
        internal readonly NpgsqlConnection Connection;
        internal readonly NpgsqlTransaction Tx;
        private bool _ended;

        /// <summary>
        /// The name argument is not kept; in LLBLGen Pro it becomes the transaction's Name.
        /// </summary>
        public TransactionBase(IsolationLevel isolationLevel, string name)
        {
            Connection = DbUtils.Open();
            Tx = Connection.BeginTransaction(isolationLevel);
        }

        public void Add(object participant)
        {
            var element = (ITransactionalElement)participant;
            element.Transaction = this;
            _participants.Add(element);
        }

        public void Commit()
        {
            Tx.Commit();
            End();
        }

        public void Rollback()
        {
            Tx.Rollback();
            End();
        }

        private void End()
        {
            _ended = true;
            _participants.ForEach(p => p.Transaction = null);
            _participants.Clear();
        }

        public void Dispose()
        {
            if (!_ended) Rollback();
            Connection.Dispose();
        }
    }

    public sealed class UnitOfWorkCollectionElement
    {
        internal UnitOfWorkCollectionElement(IEntityCollection collection) { Collection = collection; }
        public IEntityCollection Collection { get; }
    }

    public class UnitOfWork
    {
        private readonly List<EntityBase> _save = new List<EntityBase>(), _delete = new List<EntityBase>();
        private readonly List<UnitOfWorkCollectionElement> _saveCollections = new List<UnitOfWorkCollectionElement>(),
            _deleteCollections = new List<UnitOfWorkCollectionElement>();
        private List<EntityBase> _inserts, _updates;
        private bool _committed;

        public void AddForSave(EntityBase entity) => _save.Add(entity);
        public void AddForDelete(EntityBase entity) => _delete.Add(entity);
        public void AddCollectionForSave(IEntityCollection collection) => _saveCollections.Add(new UnitOfWorkCollectionElement(collection));
        public void AddCollectionForDelete(IEntityCollection collection) => _deleteCollections.Add(new UnitOfWorkCollectionElement(collection));

        public List<EntityBase> GetInsertQueue() => Queues()._inserts;
        public List<EntityBase> GetUpdateQueue() => Queues()._updates;
        public List<EntityBase> GetEntityElementsToDelete() => _delete;
        public List<UnitOfWorkCollectionElement> GetCollectionElementsToDelete() => _deleteCollections;

        private UnitOfWork Queues()
        {
            if (_committed) return this;
            var all = _save.Concat(_saveCollections.SelectMany(x => x.Collection.Cast<EntityBase>())).Distinct().ToList();
            _inserts = all.Where(e => e.IsNew).ToList();
            _updates = all.Where(e => !e.IsNew && e.IsDirty).ToList();
            return this;
        }

        public Task<int> CommitAsync(TransactionBase transaction, bool autoCommit = false) => Task.Run(() =>
        {
            try
            {
                Queues()._committed = true;
                // Inserts and updates run in the order the entities were queued, then deletes,
                // with no reordering by foreign-key dependencies as LLBLGen Pro's unit of work
                // does.
                var count = _inserts.Concat(_updates).Sum(e => e.Info.Save(e, transaction)) +
                            _delete.Concat(_deleteCollections.SelectMany(x => x.Collection.Cast<EntityBase>()))
                                .Distinct().Sum(e => e.Info.Delete(e, transaction));
                if (autoCommit) transaction.Commit();
                return count;
            }
            finally
            {
                if (autoCommit) transaction.Dispose();
            }
        });
    }

    public class ResultsetCache
    {
    }

    public static class CacheController
    {
        /// <summary>
        /// Does nothing, so no cache is registered; LLBLGen Pro registers the cache for queries on
        /// that connection string.
        /// </summary>
        public static void RegisterCache(string connectionString, ResultsetCache cache) { }
    }

    public abstract class DynamicQueryEngineBase
    {
        public static TraceSwitch Switch { get; set; } = new TraceSwitch("SqlServerDQE", "SQL run by the LLBLGen stand-in");
    }

    public abstract class TypedViewBase<TRow> : List<TRow> where TRow : new()
    {
        private readonly string _view;
        protected TypedViewBase(string view) { _view = view; }

        public void Fill(IPredicate filter)
        {
            Clear();
            foreach (var values in DbUtils.Run(null, c => "SELECT * FROM " + DbUtils.Quote(_view) + DbUtils.Where(c, filter), DbUtils.Rows))
            {
                var row = new TRow();
                foreach (var p in typeof(TRow).GetProperties())
                    if (values.TryGetValue(p.Name, out var v))
                        p.SetValue(row, DbUtils.Convert(v, p.PropertyType));
                Add(row);
            }
        }
    }

    internal sealed class FetchContext
    {
        private readonly Dictionary<Type, List<EntityBase>> _tables = new Dictionary<Type, List<EntityBase>>();
        private readonly Dictionary<Type, Dictionary<object, EntityBase>> _byKey = new Dictionary<Type, Dictionary<object, EntityBase>>();
        private readonly Dictionary<(Type, string), ILookup<object, EntityBase>> _byForeignKey = new Dictionary<(Type, string), ILookup<object, EntityBase>>();

        public List<EntityBase> Load(Type type)
        {
            lock (this)
            {
                if (!_tables.TryGetValue(type, out var list)) _tables[type] = list = EntityInfo.Get(type).Select(null, this);
                return list;
            }
        }

        public EntityBase Find(Type type, object key)
        {
            lock (this)
            {
                if (!_byKey.TryGetValue(type, out var d)) _byKey[type] = d = Load(type).ToDictionary(e => e.PrimaryKeyValue);
                return d.TryGetValue(key, out var e) ? e : null;
            }
        }

        public IEnumerable<EntityBase> Children(Type type, string foreignKey, object key)
        {
            lock (this)
            {
                if (!_byForeignKey.TryGetValue((type, foreignKey), out var l))
                    _byForeignKey[(type, foreignKey)] = l = Load(type).Where(e => e.Fields.TryGetValue(foreignKey, out var v) && v != null).ToLookup(e => e.Fields[foreignKey]);
                return l[key];
            }
        }
    }
}

namespace SD.LLBLGen.Pro.DQE.SqlServer
{
    public class DynamicQueryEngine : ORMSupportClasses.DynamicQueryEngineBase
    {
        /// <summary>
        /// Only stored; LLBLGen Pro's SQL Server engine sends SET ARITHABORT ON with its queries
        /// when this is true.
        /// </summary>
        public static bool ArithAbortOn { get; set; }
    }
}
