// Stand-in for the Unibase platform's data layer: the machine's PostgreSQL through Npgsql, with the
// connection string "Unibase" of the host's settings. BaseManager reads infos and its two
// repositories read and write entities; columns are the property names, lower-cased.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Npgsql;
using Unibase.Configurations;
using Unibase.Data;
using Unibase.Data.Expressions;
using Unibase.Data.Sql;
using Unibase.Platform.Data;

namespace Unibase.Data
{
    internal static class Database
    {
        private static readonly Lazy<NpgsqlDataSource> Source =
            new Lazy<NpgsqlDataSource>(() => NpgsqlDataSource.Create(ConfigurationRegistry.Configuration.GetConnectionString("Unibase")));

        private static readonly ConcurrentDictionary<string, HashSet<string>> TableColumns = new ConcurrentDictionary<string, HashSet<string>>();

        internal static Task<NpgsqlConnection> OpenAsync() => Source.Value.OpenConnectionAsync().AsTask();

        internal static NpgsqlConnection Open() => Source.Value.OpenConnection();

        // Runs inside the request's transaction while it is open, else on a connection of its own.
        internal static async Task<T> RunAsync<T>(RequestTransaction transaction, string sql, List<NpgsqlParameter> parameters, Func<NpgsqlCommand, Task<T>> run)
        {
            NpgsqlConnection own = transaction.Connection is null ? await OpenAsync() : null;
            try
            {
                using NpgsqlCommand command = new NpgsqlCommand(sql, own ?? transaction.Connection, own is null ? transaction.DbTransaction : null);
                command.Parameters.AddRange(parameters.ToArray());
                return await run(command);
            }
            finally
            {
                if (own != null) await own.DisposeAsync();
            }
        }

        internal static Task<List<T>> ReadAsync<T>(RequestTransaction transaction, string sql, List<NpgsqlParameter> parameters, Action<DbDataReader, T> then = null) where T : new()
        {
            return RunAsync(transaction, sql, parameters, async command =>
            {
                List<T> rows = new List<T>();
                using DbDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    T row = new T();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        PropertyInfo property = Property(typeof(T), reader.GetName(i));
                        property?.SetValue(row, ConvertTo(reader.GetValue(i), property.PropertyType));
                    }
                    then?.Invoke(reader, row);
                    rows.Add(row);
                }
                return rows;
            });
        }

        internal static async Task<HashSet<string>> ColumnsAsync(RequestTransaction transaction, string table)
        {
            if (TableColumns.TryGetValue(table, out HashSet<string> columns)) return columns;
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            string sql = "select column_name from information_schema.columns where table_name = " + Parameter(parameters, table.ToLowerInvariant());
            columns = await RunAsync(transaction, sql, parameters, async command =>
            {
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using DbDataReader reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync()) names.Add(reader.GetString(0));
                return names;
            });
            return TableColumns[table] = columns;
        }

        // A property is a column when it can be written and its name does not start with "__".
        internal static PropertyInfo Property(Type type, string column)
        {
            PropertyInfo property = type.GetProperty(column, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            return property != null && property.CanWrite && !property.Name.StartsWith("__") ? property : null;
        }

        internal static object ConvertTo(object value, Type type)
        {
            if (value is null || value is DBNull) return type.IsValueType ? Activator.CreateInstance(type) : null;
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string)) return Convert.ToString(value, CultureInfo.InvariantCulture);
            return target.IsInstanceOfType(value) ? value : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        // A typed parameter for a value that is written; DateTimes are kept as UTC.
        internal static string Parameter(List<NpgsqlParameter> parameters, object value)
        {
            if (value is DateTime date) value = date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date, DateTimeKind.Utc) : date.ToUniversalTime();
            parameters.Add(new NpgsqlParameter { Value = value ?? DBNull.Value });
            return "$" + parameters.Count;
        }
    }
}

namespace Unibase.Platform.Managers
{
    public interface IManager
    {
    }

    public abstract class BaseManager
    {
        protected readonly Repository<long> _repository = new Repository<long>();

        protected readonly Repository<string> _nsRepository = new Repository<string>();

        protected async Task<SelectResponse<T>> GetSingleAsync<T>(SelectRequest request) where T : IInfo, new()
        {
            List<T> rows = await QueryAsync<T>(request);
            return SelectResponse<T>.CreateSuccessResponse("", rows.FirstOrDefault(), rows.Count);
        }

        protected async Task<SelectResponse<List<T>>> GetListAsync<T>(SelectRequest request) where T : IInfo, new()
        {
            List<T> rows = await QueryAsync<T>(request);
            return SelectResponse<List<T>>.CreateSuccessResponse("", rows, rows.Count);
        }

        protected Task<DataTable> GetDataTableAsync(SelectRequest request, Select select)
        {
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            return Database.RunAsync(request.Transaction, select.ToSql(parameters), parameters, async command =>
            {
                DataTable table = new DataTable();
                using DbDataReader reader = await command.ExecuteReaderAsync();
                table.Load(reader);
                return table;
            });
        }

        // Rows of the info's query, else of its table, under the request's filter, in the info's
        // default sort. The query uses up the filter: callers reuse one request for several queries.
        private static Task<List<T>> QueryAsync<T>(SelectRequest request) where T : IInfo, new()
        {
            T info = new T();
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            Select query = (info as BaseInfo)?.GetQuery();
            string sql = "select * from " + (query is null ? info.__TableName : "(" + query.ToSql(parameters) + ") q");
            Exp filter = request.Filter();
            request.Filter(null);
            if (filter != null) sql += " where " + filter.ToSql(parameters);
            return Database.ReadAsync<T>(request.Transaction, sql + info.GetDefaultSort().ToSql(), parameters);
        }
    }

    // The entities whose key is a TKey: a long is an identity column, a string a new Guid.
    public class Repository<TKey>
    {
        public async Task<T> GetAsync<T>(SelectRequest request, TKey id) where T : BaseEntity, IEntity<TKey>, new()
        {
            T entity = new T();
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            string sql = "select * from " + entity.__TableName + " where " + Exp.Eq(entity.__PkColumn, id).ToSql(parameters);
            return (await ReadAsync<T>(request, sql, parameters)).FirstOrDefault();
        }

        public Task<List<T>> GetListAsync<T>(SelectRequest request) where T : BaseEntity, IEntity<TKey>, new()
        {
            return ReadAsync<T>(request, "select * from " + new T().__TableName, new List<NpgsqlParameter>());
        }

        public async Task<ActionResponse<T>> SaveAsync<T>(ActionRequest request, T entity) where T : BaseEntity, IEntity<TKey>, new()
        {
            bool insert = entity.__IsNewEntity;
            HashSet<string> columns = await Database.ColumnsAsync(request.Transaction, entity.__TableName);
            if (insert && typeof(TKey) == typeof(string))
            {
                entity.__Id = (TKey)(object)Guid.NewGuid().ToString();
                Database.Property(typeof(T), entity.__PkColumn)?.SetValue(entity, entity.__Id);
            }
            Dictionary<string, object> values = typeof(T).GetProperties()
                .Where(p => Database.Property(typeof(T), p.Name) == p && columns.Contains(p.Name) && (insert || !p.Name.Equals(entity.__PkColumn, StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(p => p.Name, p => p.GetValue(entity));
            values[insert ? "createdby" : "lastupdatedby"] = request.Identity?.UserId ?? 0;

            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            string sql = insert
                ? "insert into " + entity.__TableName + " (" + string.Join(", ", values.Keys) + ") values (" + string.Join(", ", values.Values.Select(v => Database.Parameter(parameters, v))) + ")"
                : "update " + entity.__TableName + " set " + string.Join(", ", values.Select(v => v.Key + " = " + Database.Parameter(parameters, v.Value))) + ", lastupdateddate = clock_timestamp()";
            if (!insert) sql += " where " + Exp.Eq(entity.__PkColumn, entity.__Id).ToSql(parameters);
            object key = await Database.RunAsync(request.Transaction, sql + " returning " + entity.__PkColumn, parameters, command => command.ExecuteScalarAsync());

            entity.__Id = (TKey)Database.ConvertTo(key, typeof(TKey));
            entity.__IsNewEntity = false;
            return ActionResponse<T>.CreateSuccessResponse("saved", entity);
        }

        public async Task<ActionResponse> DeleteAsync<T>(ActionRequest request, TKey id) where T : BaseEntity, IEntity<TKey>, new()
        {
            T entity = new T();
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            string sql = "delete from " + entity.__TableName + " where " + Exp.Eq(entity.__PkColumn, id).ToSql(parameters);
            await Database.RunAsync(request.Transaction, sql, parameters, command => command.ExecuteNonQueryAsync());
            return ActionResponse.CreateSuccessResponse("deleted");
        }

        public async Task<ActionResponse> UpdateManyAsync(ActionRequest request, string table, Exp filter, IDictionary<string, object> values)
        {
            List<NpgsqlParameter> parameters = new List<NpgsqlParameter>();
            string set = string.Join(", ", values.Select(v => v.Key + " = " + Database.Parameter(parameters, v.Value)));
            string sql = "update " + table + " set " + set + " where " + filter.ToSql(parameters);
            await Database.RunAsync(request.Transaction, sql, parameters, command => command.ExecuteNonQueryAsync());
            return ActionResponse.CreateSuccessResponse("updated", values);
        }

        // An entity's key is read from its __PkColumn into __Id.
        private static Task<List<T>> ReadAsync<T>(SelectRequest request, string sql, List<NpgsqlParameter> parameters) where T : BaseEntity, IEntity<TKey>, new()
        {
            return Database.ReadAsync<T>(request.Transaction, sql, parameters, (reader, entity) => entity.__Id = (TKey)Database.ConvertTo(reader[entity.__PkColumn], typeof(TKey)));
        }
    }
}
