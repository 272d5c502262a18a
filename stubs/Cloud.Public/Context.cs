// Stand-in for the platform's request context: the `self` of a BaseBusiness (parameters, user,
// system settings, ids, temp table names, connections) and the CloudParamEntity handed to the DA classes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace Cloud.Public
{
    public class CloudContext
    {
        static readonly AsyncLocal<CloudContext> current = new AsyncLocal<CloudContext>();
        /// <summary>The request being served; the connections log to it and read its queued answers.</summary>
        public static CloudContext Current { get => current.Value; set => current.Value = value; }

        public readonly List<DbObject> Log = new List<DbObject>();
        public readonly Queue<DbArray> Rows = new Queue<DbArray>();
        public readonly Queue<int> Counts = new Queue<int>();
        readonly string tempTable = "tmp_" + Guid.NewGuid().ToString("N").Substring(0, 16);

        public CloudParamEntity Params { get; } = new CloudParamEntity();
        public DbObject GetDbObject => Params.Values;
        public DbArray GetDbArray { get; set; }
        public DbObject SystemParams { get; set; } = new DbObject();
        public string UserId => Params.UserId;
        public string UserName => Params.UserName;
        public string NewId => Guid.NewGuid().ToString("N").Substring(0, 22);
        public string GetTempTable => tempTable;
        public DateTime GetDate => DateTime.Now;

        public DbBase GetDbBase() => new DbBase();
        public DbPower GetDbPower() => new DbPower();
        public ParamValue Get(string name) => Params.Get(name);

        public void CheckStringParams(string caption, string value, bool required = true, int errorCode = 301)
        {
            if (required && string.IsNullOrWhiteSpace(value)) throw new ResultException(caption + "不能为空！");
        }
    }

    /// <summary>One request parameter; an empty value converts to 0 or false.</summary>
    public class ParamValue
    {
        public ParamValue(string value) { Value = value; }
        public string Value { get; }
        public int AsInt32 => ToInt32();
        public int ToInt32() => (int)ToDecimal();
        public decimal ToDecimal() => Value == "" ? 0 : decimal.Parse(Value, CultureInfo.InvariantCulture);
        public bool ToBool() => new DbObject("v", Value).GetBoolean("v");
    }

    public class CloudParamEntity
    {
        public DbObject Values { get; set; } = new DbObject();
        public string UserId { get; set; }
        public string UserName { get; set; }
        public EnumUserType UserType { get; set; }

        public ParamValue Get(string name) => new ParamValue(Values.GetString(name));
        public ParamValue this[string name] => Get(name);
        public bool CheckParameter(string name) => Values.GetString(name) != "";

        public string GetSetdpt(int mode, string column) => Power("dpt", mode, column);
        public string GetGetdpt(int mode, string column) => Power("dpt", mode, column);
        public string GetDepot(int mode, string column) => Power("dpt", mode, column);
        public string GetSupplier(int mode, string column) => Power("sup", mode, column);
        public string GetStyle(int mode, string column) => Power("sty", mode, column);

        /// <summary>Rows of the user's permission table that allow <paramref name="column"/>; mode 1 keeps the chosen ones.</summary>
        string Power(string kind, int mode, string column) =>
            string.Format("select 1 from {0}.dbo.power_{1}{2} as power where power.access=1{3} and power.id={4}",
                ConfigHelper.GetValue("DbPower"), kind, UserId, mode == 1 ? " and power.selection=1" : "", column);
    }
}
