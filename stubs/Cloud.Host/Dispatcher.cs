// Stand-in for the platform host's dispatch: finds the [ApiAttr] endpoint of the BusinessLogic assembly
// by its API name, gives it the request's context and calls it, then returns its response with the log
// of every call that reached the database stand-in or a platform module.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cloud.Public;
using Cloud.Public.Entity;
using Newtonsoft.Json.Linq;

namespace Cloud.Host
{
    public static class Dispatcher
    {
        static readonly Dictionary<string, MethodInfo> endpoints = Find();

        static Dictionary<string, MethodInfo> Find()
        {
            var found = new Dictionary<string, MethodInfo>();
            foreach (var type in Assembly.Load("DALTENIA.TelriNix.BusinessLogic").GetTypes().Where(t => t.IsSubclassOf(typeof(BaseBusiness))))
                foreach (var method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    if (method.GetCustomAttribute<ApiAttr>()?.Api is string api)
                        found.TryAdd(api, method); // two names are declared twice, over the same work
            return found;
        }

        public static JObject Run(JObject request) => Run(request, out _);

        public static JObject Run(JObject request, out bool failed)
        {
            var context = new CloudContext();
            var user = request["user"] as JObject ?? new JObject();
            context.Params.UserId = (string)user["id"];
            context.Params.UserName = (string)user["name"];
            context.Params.UserType = Enum.Parse<EnumUserType>((string)user["type"] ?? nameof(EnumUserType.UserTypeNormal));
            if (request["params"] is JArray array) context.GetDbArray = JsonHelper.JsonToDbArray(array.ToString());
            else if (request["params"] is JObject values) context.Params.Values = JsonHelper.JsonToDbObject(values.ToString());
            if (request["system"] is JObject system) context.SystemParams = JsonHelper.JsonToDbObject(system.ToString());
            foreach (var rows in request["rows"] ?? new JArray()) context.Rows.Enqueue(JsonHelper.JsonToDbArray(rows.ToString()));
            foreach (var count in request["counts"] ?? new JArray()) context.Counts.Enqueue((int)count);

            CloudDataEntity response;
            failed = false;
            CloudContext.Current = context;
            try
            {
                var api = (string)request["api"];
                if (!endpoints.TryGetValue(api ?? "", out var method)) throw new ResultException("unknown api: " + api);
                var business = (BaseBusiness)Activator.CreateInstance(method.DeclaringType);
                business.self = context;
                response = (CloudDataEntity)method.Invoke(business, null);
            }
            catch (Exception e)
            {
                failed = true;
                response = new CloudDataEntity { Success = false, MessageInfo = (e is TargetInvocationException t ? t.InnerException : e).Message };
            }
            finally
            {
                CloudContext.Current = null;
            }
            return new JObject { ["response"] = JObject.FromObject(response), ["database"] = JArray.FromObject(context.Log) };
        }
    }
}
