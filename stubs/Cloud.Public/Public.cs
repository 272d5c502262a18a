// Stand-in for the platform's public library (Cloud.Public): the attribute the platform reads,
// the business base class, the data row types, JSON, settings, Excel and the enums the plug-in names.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ExcelDataReader;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Cloud.Public
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class ApiAttr : Attribute
    {
        public string Api { get; }
        public string Description { get; }
        public ApiAttr(string caption) { Description = caption; }
        public ApiAttr(string api, string description) { Api = api; Description = description; }
    }

    public abstract class BaseBusiness
    {
        public CloudContext self { get; set; }
    }

    public class ResultException : Exception
    {
        public ResultException(string message) : base(message) { }
    }

    public class DbObject : Dictionary<string, object>
    {
        public DbObject() : base(StringComparer.OrdinalIgnoreCase) { }
        public DbObject(string key, object value) : this() { this[key] = value; }

        public object GetValue(string key) => TryGetValue(key, out var v) && v != DBNull.Value ? v : null;
        public string GetString(string key) => Convert.ToString(GetValue(key), CultureInfo.InvariantCulture) ?? "";
        public decimal GetDecimal(string key) => GetString(key) == "" ? 0 : Convert.ToDecimal(GetValue(key), CultureInfo.InvariantCulture);
        public int GetInt32(string key) => (int)GetDecimal(key);
        public DateTime GetDateTime(string key) => GetString(key) == "" ? DateTime.MinValue : Convert.ToDateTime(GetValue(key), CultureInfo.InvariantCulture);
        public bool GetBoolean(string key)
        {
            if (GetValue(key) is bool b) return b;
            var s = GetString(key);
            return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d != 0 : s.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
        public void Set(string key, object value) { this[key] = value; }
    }

    public class DbArray : List<DbObject> { }

    public static class JsonHelper
    {
        static readonly JsonSerializerSettings settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        public static string ModelToJson<T>(this T model) => JsonConvert.SerializeObject(model);
        public static string ModelTofastJSON<T>(this T model) => JsonConvert.SerializeObject(model);
        public static DbArray JsonToDbArray(this string json)
        {
            var rows = new DbArray();
            foreach (var row in JsonConvert.DeserializeObject<JArray>(json, settings)) rows.Add(ToDbObject((JObject)row));
            return rows;
        }
        public static DbObject JsonToDbObject(string json) => ToDbObject(JsonConvert.DeserializeObject<JObject>(json, settings));

        static DbObject ToDbObject(JObject o)
        {
            var row = new DbObject();
            foreach (var p in o.Properties())
                row[p.Name] = p.Value is JValue v ? v.Value : p.Value.ToString(Formatting.None);
            return row;
        }
    }

    /// <summary>Settings of the host, read from its appsettings.json.</summary>
    public static class ConfigHelper
    {
        static readonly Lazy<JObject> settings = new Lazy<JObject>(() =>
        {
            var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        });

        public static string GetValue(string key) => (string)settings.Value[key];
    }

    public class ExcelTool
    {
        public string GetSheetName(string path)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            using (var stream = File.Open(path, FileMode.Open, FileAccess.Read))
            using (var reader = ExcelReaderFactory.CreateReader(stream))
                return reader.Name;
        }
    }

    public enum EnumUserType { UserTypeNormal, Custom, Provider, 供应商 }
    public enum EnumFormType { enum_u_fh_quota, enum_u_move, sys_0922, sys_0926, formSSTypeUFHQuota, formUQuota, 回收管理, 分货退回 }
    public enum enum_u_fh_quota_d_type { 区域分货, 新建, u_fh }
    public enum enum_u_fh_quota_states { 草稿 = 0, 登账 = 2 }
    public enum enum_b_invoice_sure { 未确认, 允许 }
    public enum enum_b_invoice_getsure { 未确认, 允许 }
    public enum enum_pl_form_typeid { 铺货单 }
}

namespace Cloud.Public.Tool
{
    /// <summary>Keeps the namespace that the plug-in imports; the platform's tools are not called.</summary>
    internal static class ToolNamespace { }
}
