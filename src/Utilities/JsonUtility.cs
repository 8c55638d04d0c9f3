using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Landedex
{
    public static class JsonUtility
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            // Dictionary keys, such as environment variable names, keep their case.
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } },
            // Escaped so that the JSON can stand inside a page's script element.
            StringEscapeHandling = StringEscapeHandling.EscapeHtml
        };

        public static string Serialize(object value, bool indented = false)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None, settings);
        }

        public static T Deserialize<T>(string json)
        {
            return json == null ? default : JsonConvert.DeserializeObject<T>(json, settings);
        }
    }
}
