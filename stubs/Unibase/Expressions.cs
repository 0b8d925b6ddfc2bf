// Stand-in for Unibase.Data's query building (Exp, Select, SortList): renders PostgreSQL for the
// stand-in's data layer. Filter values go as untyped text parameters, so PostgreSQL casts them to
// the column's type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Npgsql;
using NpgsqlTypes;
using Unibase.Data.Enums;

namespace Unibase.Data.Expressions
{
    public class Exp
    {
        private readonly Func<List<NpgsqlParameter>, string> _render;

        private Exp(Func<List<NpgsqlParameter>, string> render)
        {
            _render = render;
        }

        public static Exp Eq(string column, object value)
        {
            if (value is null) return new Exp(p => column + " is null");
            return new Exp(p => column + " = " + Parameter(p, value));
        }

        // The parameter names that the callers give may repeat: each value gets a place of its own.
        public static Exp Eq(string column, object value, string parameterName) => Eq(column, value);

        public static Exp In(string column, long[] values) =>
            new Exp(p => column + " in (" + string.Join(", ", values.Select(v => Parameter(p, v))) + ")");

        public static Exp EqColumns(string column1, string column2) => new Exp(p => column1 + " = " + column2);

        public static Exp operator &(Exp left, Exp right) => new Exp(p => "(" + left._render(p) + " and " + right._render(p) + ")");

        public static Exp operator |(Exp left, Exp right) => new Exp(p => "(" + left._render(p) + " or " + right._render(p) + ")");

        public static Exp operator !(Exp exp) => new Exp(p => "not (" + exp._render(p) + ")");

        internal string ToSql(List<NpgsqlParameter> parameters) => _render(parameters);

        private static string Parameter(List<NpgsqlParameter> parameters, object value)
        {
            string text = value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);
            parameters.Add(new NpgsqlParameter { Value = text, NpgsqlDbType = NpgsqlDbType.Unknown });
            return "$" + parameters.Count;
        }
    }
}

namespace Unibase.Data.Sql
{
    using Unibase.Data.Expressions;

    public class Select
    {
        private readonly string _table;
        private string _columns = "*";
        private string _query;
        private readonly List<(string Table, Exp On)> _joins = new List<(string, Exp)>();

        public Select()
        {
        }

        public Select(string table)
        {
            _table = table;
        }

        public Select Columns(string[] columns)
        {
            _columns = string.Join(", ", columns);
            return this;
        }

        public Select AllColumns()
        {
            _columns = "*";
            return this;
        }

        public Select InnerJoin(string table, Exp on)
        {
            _joins.Add((table, on));
            return this;
        }

        public Select FromQuery(string sql)
        {
            _query = sql;
            return this;
        }

        internal string ToSql(List<NpgsqlParameter> parameters)
        {
            string from = _query is null ? _table : "(" + _query + ") q";
            return "select " + _columns + " from " + from + string.Concat(_joins.Select(j => " inner join " + j.Table + " on " + j.On.ToSql(parameters)));
        }
    }
}

namespace Unibase.Data.Sorting
{
    public class Sort
    {
        public Sort(string column, SortOrder order)
        {
            Column = column;
            Order = order;
        }

        public string Column { get; }

        public SortOrder Order { get; }
    }

    public class SortList : List<Sort>
    {
        internal string ToSql() =>
            Count == 0 ? "" : " order by " + string.Join(", ", this.Select(s => s.Column + (s.Order == SortOrder.Desc ? " desc" : " asc")));
    }
}

namespace Unibase.Data.Enums
{
    public enum SortOrder
    {
        Asc,
        Desc
    }
}
