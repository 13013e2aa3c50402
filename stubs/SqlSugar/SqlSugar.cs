// Stand-in for the SqlSugar ORM: SqlSugarCore is not served here. It holds only the members the
// project calls and works on SQLite through Microsoft.Data.Sqlite. A table is named after its
// entity class and a column after its property; queries read the table and apply the
// expressions in memory, and writes go row by row through the key column.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Data.Sqlite;

namespace SqlSugar
{
    public enum DbType { MySql, SqlServer, Sqlite }

    public enum InitKeyType { Attribute = 1 }

    [AttributeUsage(AttributeTargets.Property)]
    public class SugarColumn : Attribute
    {
        public bool IsPrimaryKey { get; set; }

        public bool IsIdentity { get; set; }
    }

    public class ConnectionConfig
    {
        public string ConnectionString { get; set; }

        public DbType DbType { get; set; }

        /// <summary>
        /// IsAutoCloseConnection and InitKeyType are not read by this stub; every call opens and
        /// closes its own SQLite connection and keys always come from SugarColumn.
        /// </summary>
        public bool IsAutoCloseConnection { get; set; }

        public InitKeyType InitKeyType { get; set; }
    }

    public interface ISqlSugarClient
    {
        QueryableProvider<T> Queryable<T>() where T : class, new();

        InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new();

        InsertableProvider<T> Insertable<T>(List<T> insertObjs) where T : class, new();

        UpdateableProvider<T> Updateable<T>() where T : class, new();

        DeleteableProvider<T> Deleteable<T>() where T : class, new();
    }

    public class SqlSugarClient : ISqlSugarClient
    {
        private readonly ConnectionConfig _config;

        public SqlSugarClient(ConnectionConfig config)
        {
            // Any DbType but Sqlite throws here, whereas SqlSugar works with MySql and SqlServer
            // as well.
            if (config.DbType != DbType.Sqlite) throw new NotSupportedException($"DbType {config.DbType} is not supported; only Sqlite is.");
            _config = config;
        }

        public QueryableProvider<T> Queryable<T>() where T : class, new() => new QueryableProvider<T>(this);

        public InsertableProvider<T> Insertable<T>(T insertObj) where T : class, new() => new InsertableProvider<T>(this, new List<T> { insertObj });

        public InsertableProvider<T> Insertable<T>(List<T> insertObjs) where T : class, new() => new InsertableProvider<T>(this, insertObjs);

        public UpdateableProvider<T> Updateable<T>() where T : class, new() => new UpdateableProvider<T>(this);

        public DeleteableProvider<T> Deleteable<T>() where T : class, new() => new DeleteableProvider<T>(this);

        internal static PropertyInfo Key<T>() =>
            typeof(T).GetProperties().First(p => p.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true);

        internal List<T> ReadAll<T>() where T : class, new()
        {
            using var connection = new SqliteConnection(_config.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT * FROM \"{typeof(T).Name}\"";
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                var row = new T();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    var property = typeof(T).GetProperty(reader.GetName(i));
                    if (property == null || reader.IsDBNull(i)) continue;
                    var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(row, Convert.ChangeType(reader.GetValue(i), type, CultureInfo.InvariantCulture));
                }
                rows.Add(row);
            }
            return rows;
        }

        /// <summary>Runs one statement per item; the column values are passed as parameters.</summary>
        internal int Execute<TItem>(IEnumerable<TItem> items, string sql, Func<TItem, IEnumerable<(string Name, object Value)>> values)
        {
            using var connection = new SqliteConnection(_config.ConnectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            int count = 0;
            foreach (var item in items)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (var (name, value) in values(item))
                {
                    command.Parameters.AddWithValue("$" + name, value ?? DBNull.Value);
                }
                count += command.ExecuteNonQuery();
            }
            transaction.Commit();
            return count;
        }
    }

    public class QueryableProvider<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;
        private readonly List<Func<T, bool>> _wheres = new List<Func<T, bool>>();

        internal QueryableProvider(SqlSugarClient db) { _db = db; }

        public QueryableProvider<T> Where(Expression<Func<T, bool>> expression)
        {
            // As in SQL, a NULL column met by the filter leaves the row out rather than failing the query
            var where = expression.Compile();
            _wheres.Add(row => { try { return where(row); } catch (NullReferenceException) { return false; } });
            return this;
        }

        /// <summary>
        /// Where filters and Count run in memory over the whole table read by ReadAll, whereas
        /// SqlSugar translates them into SQL WHERE and COUNT.
        /// </summary>
        public List<T> ToList() => _db.ReadAll<T>().Where(row => _wheres.All(where => where(row))).ToList();

        public int Count() => ToList().Count;

        public List<T> ToPageList(int pageIndex, int pageSize, ref int totalNumber)
        {
            var rows = ToList();
            totalNumber = rows.Count;
            // Paging is done in memory on the full result; SqlSugar issues a paged query and a
            // separate count.
            return rows.Skip((pageIndex - 1) * pageSize).Take(pageSize).ToList();
        }

        /// <summary>The row whose key, written as text, equals pkValue written as text.</summary>
        public T InSingle(object pkValue)
        {
            var key = SqlSugarClient.Key<T>();
            return ToList().FirstOrDefault(row => Convert.ToString(key.GetValue(row), CultureInfo.InvariantCulture) == Convert.ToString(pkValue, CultureInfo.InvariantCulture));
        }
    }

    public class InsertableProvider<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;
        private readonly List<T> _rows;

        internal InsertableProvider(SqlSugarClient db, List<T> rows) { _db = db; _rows = rows; }

        public int ExecuteCommand()
        {
            var columns = typeof(T).GetProperties().Where(p => p.GetCustomAttribute<SugarColumn>()?.IsIdentity != true).ToList();
            var sql = $"INSERT INTO \"{typeof(T).Name}\" ({string.Join(",", columns.Select(c => $"\"{c.Name}\""))}) VALUES ({string.Join(",", columns.Select(c => "$" + c.Name))})";
            return _db.Execute(_rows, sql, row => columns.Select(c => (c.Name, c.GetValue(row))));
        }
    }

    public class UpdateableProvider<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;
        private readonly QueryableProvider<T> _query;
        private Expression<Func<T, T>> _columns;

        internal UpdateableProvider(SqlSugarClient db) { _db = db; _query = db.Queryable<T>(); }

        /// <summary>Takes a member-init expression such as o => new T { A = x }; only its members are written.</summary>
        public UpdateableProvider<T> SetColumns(Expression<Func<T, T>> columns)
        {
            _columns = columns;
            return this;
        }

        public UpdateableProvider<T> Where(Expression<Func<T, bool>> expression)
        {
            _query.Where(expression);
            return this;
        }

        public int ExecuteCommand()
        {
            var key = SqlSugarClient.Key<T>();
            // Only a member-init body is accepted; any other shape, such as o => o.Name == x,
            // which SqlSugar's SetColumns accepts, throws InvalidCastException here.
            var sets = ((MemberInitExpression)_columns.Body).Bindings.Cast<MemberAssignment>()
                .Select(b => (b.Member.Name, Value: Expression.Lambda<Func<T, object>>(Expression.Convert(b.Expression, typeof(object)), _columns.Parameters).Compile()))
                .ToList();
            var sql = $"UPDATE \"{typeof(T).Name}\" SET {string.Join(",", sets.Select(s => $"\"{s.Name}\"=${s.Name}"))} WHERE \"{key.Name}\"=$key_";
            return _db.Execute(_query.ToList(), sql, row => sets.Select(s => (s.Name, s.Value(row))).Append(("key_", key.GetValue(row))));
        }
    }

    public class DeleteableProvider<T> where T : class, new()
    {
        private readonly SqlSugarClient _db;

        internal DeleteableProvider(SqlSugarClient db) { _db = db; }

        /// <summary>Deletes every row of the table.</summary>
        public int ExecuteCommand() =>
            _db.Execute(new[] { typeof(T) }, $"DELETE FROM \"{typeof(T).Name}\"", _ => Enumerable.Empty<(string, object)>());
    }
}
