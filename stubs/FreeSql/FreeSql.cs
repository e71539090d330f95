// Stand-in for the FreeSql ORM (not served here): only the members DORVOLIO calls, run on System.Data.SqlClient.
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace FreeSql
{
    public enum DataType
    {
        SqlServer
    }

    public interface IFreeSql : IDisposable
    {
        AdoProvider Ado { get; }
        DbFirstProvider DbFirst { get; }
        SelectProvider<T> Select<T>() where T : class, new();
    }

    public class FreeSqlBuilder
    {
        private string _connectionString;
        private Action<DbCommand> _before, _after;

        /// <summary>
        /// The dataType argument is ignored and every client here runs on System.Data.SqlClient,
        /// whereas FreeSql picks its database provider from this value.
        /// </summary>
        public FreeSqlBuilder UseConnectionString(DataType dataType, string connectionString)
        {
            _connectionString = connectionString;
            return this;
        }
        public FreeSqlBuilder UseMonitorCommand(Action<DbCommand> before, Action<DbCommand> after)
        {
            _before = before;
            _after = after;
            return this;
        }
        // 项目规则：值总是作为 SqlParameter 传递，此开关不把值写进 SQL
        public FreeSqlBuilder UseNoneCommandParameter(bool value)
        {
            // The argument is ignored here; in FreeSql, true makes commands carry values inline in
            // the SQL text instead of as parameters.
            return this;
        }
        public IFreeSql Build()
        {
            return new FreeSqlClient(new AdoProvider(_connectionString, _before, _after));
        }
    }

    class FreeSqlClient : IFreeSql
    {
        public AdoProvider Ado { get; }
        public DbFirstProvider DbFirst { get; }

        public FreeSqlClient(AdoProvider ado)
        {
            Ado = ado;
            DbFirst = new DbFirstProvider(ado);
        }
        public SelectProvider<T> Select<T>() where T : class, new()
        {
            return new SelectProvider<T>(Ado);
        }
        public void Dispose()
        {
            Ado.Dispose();
        }
    }

    public class AdoProvider
    {
        private readonly string _connectionString;
        private readonly Action<DbCommand> _before, _after;

        internal AdoProvider(string connectionString, Action<DbCommand> before, Action<DbCommand> after)
        {
            _connectionString = connectionString;
            _before = before;
            _after = after;
        }
        public bool ExecuteConnectTest()
        {
            try
            {
                Execute("SELECT 1", cmd => cmd.ExecuteScalar());
                return true;
            }
            catch
            {
                return false;
            }
        }
        // 释放此连接串的连接池
        internal void Dispose()
        {
            using (var conn = new SqlConnection(_connectionString))
            {
                SqlConnection.ClearPool(conn);
            }
        }
        internal T Execute<T>(string sql, Func<DbCommand, T> run, params SqlParameter[] parameters)
        {
            using (var conn = new SqlConnection(_connectionString))
            using (var cmd = new SqlCommand(sql, conn))
            {
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                _before?.Invoke(cmd);
                var result = run(cmd);
                _after?.Invoke(cmd);
                return result;
            }
        }
    }

    public class DbFirstProvider
    {
        private readonly AdoProvider _ado;

        internal DbFirstProvider(AdoProvider ado)
        {
            _ado = ado;
        }
        public bool ExistsTable(string name, bool ignoreCase)
        {
            var sql = "SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE " + (ignoreCase ? "LOWER(TABLE_NAME) = LOWER(@p0)" : "TABLE_NAME = @p0");
            return _ado.Execute(sql, cmd => cmd.ExecuteScalar(), new SqlParameter("@p0", name)) != null;
        }
    }

    public class SelectProvider<T> where T : class, new()
    {
        private readonly AdoProvider _ado;
        private readonly List<SqlParameter> _parameters = new List<SqlParameter>();
        private string _where = "";

        internal SelectProvider(AdoProvider ado)
        {
            _ado = ado;
        }
        public SelectProvider<T> Where(Expression<Func<T, bool>> exp)
        {
            // Each call replaces the earlier condition while its parameters stay in the list,
            // whereas FreeSql joins repeated Where calls with AND.
            _where = " WHERE " + ToSql(exp.Body);
            return this;
        }
        public T First()
        {
            var props = typeof(T).GetProperties();
            // Unlike FreeSql, which limits the query to one row, this selects every matching row
            // and reads only the first; no row gives null, as in FreeSql.
            var sql = $"SELECT {string.Join(", ", props.Select(p => $"[{p.Name}]"))} FROM [{typeof(T).Name}]{_where}";
            return _ado.Execute<T>(sql, cmd =>
            {
                using (var reader = cmd.ExecuteReader())
                {
                    if (!reader.Read())
                    {
                        return null;
                    }
                    var item = new T();
                    foreach (var p in props)
                    {
                        var value = reader[p.Name];
                        if (value != DBNull.Value)
                        {
                            p.SetValue(item, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
                        }
                    }
                    return item;
                }
            }, _parameters.ToArray());
        }
        // 只译 CheckToken 用到的形式：&&、==、!= null、类型转换、成员、常量
        private string ToSql(Expression exp)
        {
            switch (exp)
            {
                case BinaryExpression b when b.NodeType == ExpressionType.NotEqual && b.Right is ConstantExpression { Value: null }:
                    return ToSql(b.Left) + " IS NOT NULL";
                case BinaryExpression b when b.NodeType == ExpressionType.AndAlso:
                    return $"({ToSql(b.Left)} AND {ToSql(b.Right)})";
                case BinaryExpression b when b.NodeType == ExpressionType.Equal:
                    return $"{ToSql(b.Left)} = {ToSql(b.Right)}";
                case UnaryExpression u when u.NodeType == ExpressionType.Convert:
                    return ToSql(u.Operand);
                case MemberExpression m when m.Expression is ParameterExpression:
                    return $"[{m.Member.Name}]";
                case ConstantExpression c:
                    var name = "@p" + _parameters.Count;
                    _parameters.Add(new SqlParameter(name, c.Value));
                    return name;
                default:
                    throw new NotSupportedException(exp.ToString());
            }
        }
    }
}
