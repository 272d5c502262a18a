using System.Collections.Generic;
using System.Linq;
using Cloud.Host;
using Newtonsoft.Json.Linq;

namespace DALTENIA.TelriNix.Tests
{
    /// <summary>Runs one request through the host's dispatcher, as the start command does.</summary>
    public static class Api
    {
        /// <summary>request: { api, params, user, system, rows, counts } as in PLATFORM.md; user defaults to 1001 tester.</summary>
        public static JObject Run(object request)
        {
            var json = JObject.FromObject(request);
            if (json["user"] == null) json["user"] = new JObject { ["id"] = "1001", ["name"] = "tester", ["type"] = "UserTypeNormal" };
            return Dispatcher.Run(json);
        }

        public static JObject Response(this JObject result) => (JObject)result["response"];
        public static bool Success(this JObject result) => (bool)result["response"]["Success"];
        public static string Message(this JObject result) => (string)result["response"]["MessageInfo"];
        public static JToken Data(this JObject result) => JToken.Parse((string)result["response"]["Data"]);

        /// <summary>The log entries whose call is one of <paramref name="calls"/> (all when none is named).</summary>
        public static List<JObject> Db(this JObject result, params string[] calls) =>
            result["database"].Cast<JObject>().Where(e => calls.Length == 0 || calls.Contains((string)e["call"])).ToList();
    }
}
