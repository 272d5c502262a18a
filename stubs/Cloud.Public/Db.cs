// Stand-in for the platform's SQL Server connections (DbFactory, DbBase, DbAny, DbPower). No database
// runs here: every call is appended to the request's log with its bound parameters, each read answers
// with the next rows queued for the request, and each write reports the next queued count (else 1).
using System;
using System.Collections.Generic;
using System.Linq;
using Cloud.Public.Entity;

namespace Cloud.Public
{
    public class DbFactory : IDisposable
    {
        readonly CloudContext request = CloudContext.Current ?? new CloudContext();
        readonly string connection;
        protected bool transaction;

        protected DbFactory(string connection) { this.connection = connection; }

        internal void Write(string call, string text, object values, string textKey = "sql")
        {
            var entry = new DbObject("connection", connection);
            entry["call"] = call;
            if (text != null) entry[textKey] = text;
            if (values != null) entry["params"] = values;
            request.Log.Add(entry);
        }

        protected DbArray Read(string call, string sql, object[] args)
        {
            Write(call, sql, Bind(args));
            return request.Rows.Count > 0 ? request.Rows.Dequeue() : new DbArray();
        }

        protected int Written(string call, string text, object values, string textKey = "sql")
        {
            Write(call, text, values, textKey);
            return request.Counts.Count > 0 ? request.Counts.Dequeue() : 1;
        }

        /// <summary>The parameters of anonymous objects or DbObjects, by name.</summary>
        internal static DbObject Bind(params object[] args)
        {
            var bound = new DbObject();
            foreach (var arg in args ?? new object[0])
            {
                if (arg is IDictionary<string, object> dict)
                    foreach (var kv in dict) bound[kv.Key] = kv.Value;
                else if (arg != null)
                    foreach (var p in arg.GetType().GetProperties()) bound[p.Name] = p.GetValue(arg);
            }
            return bound;
        }

        public DbArray Query(string sql, params object[] args) => Read("Query", sql, args);
        public DbObject QueryItem(string sql, params object[] args) => Query(sql, args).FirstOrDefault();
        public DbObject Single(string sql, params object[] args) => Query(sql, args).FirstOrDefault();
        public int Execute(string sql, params object[] args) => Written("Execute", sql, Bind(args));
        public int Insert(string table, object data) => Written("Insert", table, Bind(data), "table");

        public int Update(string table, object data, object where)
        {
            var values = new DbObject("set", Bind(data));
            values["where"] = Bind(where);
            return Written("Update", table, values, "table");
        }

        static readonly IComparer<object> order = Comparer<object>.Create((a, b) =>
            a is string || b is string || a == null || b == null
                ? string.CompareOrdinal(Convert.ToString(a), Convert.ToString(b))
                : Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b)));

        /// <summary>Orders the queued result of pt.Sql by pt.PrimaryKey and keeps page PageIndex (from 1).</summary>
        public DbPageTable PageQuery(DbPageTable pt, params object[] args)
        {
            var all = Read("PageQuery", pt.Sql, args);
            IOrderedEnumerable<DbObject> ordered = all.OrderBy(r => 0);
            foreach (var key in (pt.PrimaryKey ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = key.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                var column = parts[0].Contains('.') ? parts[0].Substring(parts[0].LastIndexOf('.') + 1) : parts[0];
                Func<DbObject, object> by = r => r.GetValue(column);
                ordered = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                    ? ordered.ThenByDescending(by, order) : ordered.ThenBy(by, order);
            }
            pt.RecordCount = all.Count;
            pt.Data = new DbArray();
            pt.Data.AddRange(ordered.Skip(Math.Max(0, (pt.PageIndex - 1) * pt.PageSize)).Take(pt.PageSize));
            return pt;
        }

        public virtual void Dispose()
        {
            if (transaction) Write("Rollback", null, null);
            transaction = false;
        }
    }

    public class DbBase : DbFactory
    {
        public DbBase() : base("business") { }

        public int Delete(string table, object where) => Written("Delete", table, Bind(where), "table");
        public bool ExistsSql(string sql, params object[] args) => Read("Query", sql, args).Count > 0;
        public int InsertDbArry(string table, DbArray rows) => Written("InsertDbArry", table, new DbObject("rows", rows), "table");

        public void BeginTransaction() { Write("BeginTransaction", null, null); transaction = true; }
        public void Commit() { Write("Commit", null, null); transaction = false; }
        public void Rollback() { Write("Rollback", null, null); transaction = false; }
    }

    /// <summary>A named connection of the settings, such as the source system SOURCE_F100.</summary>
    public class DbAny : DbFactory
    {
        public DbAny(string connectionName) : base(connectionName) { }
    }

    /// <summary>The permission database, whose power_dpt/power_sty tables the SQL joins by name.</summary>
    public class DbPower : DbFactory
    {
        public DbPower() : base("power") { }
        public string Database => ConfigHelper.GetValue("DbPower");
    }
}
