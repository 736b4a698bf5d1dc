/*
 * Static wrappers over Newtonsoft.Json that write compact single-line JSON and ignore reference
 * loops instead of throwing on them.
 */
using Newtonsoft.Json;

namespace Common.Utilities
{
    public class JsonSerializer
    {
        public static string GetAsJson(object to_serialize)
        {
            // A property that points back to an object already being serialised is left out of the
            // output.
            return JsonConvert.SerializeObject(to_serialize, Formatting.None,
                                           new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
        public static T Deserialize<T>(string to_deserialize)
        {
            return JsonConvert.DeserializeObject<T>(to_deserialize, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore });
        }
    }
}
