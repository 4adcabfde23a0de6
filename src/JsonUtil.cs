/*
 * Thin wrappers over JavaScriptSerializer in which JSON objects are Dictionary<string, object> and
 * arrays are ArrayList. The Get helpers index keys directly and convert with Convert.ChangeType,
 * so a missing key throws KeyNotFoundException and a type that cannot be converted throws instead
 * of yielding a default.
 */
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace home_file_manager
{
    public static class JsonUtil
    {
        public static string Encode(object source)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Serialize(source);
        }
        public static System.Collections.ArrayList DecodeAsArray(string text)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<System.Collections.ArrayList>(text);
        }
        public static Dictionary<string, object> DecodeAsObject(string text)
        {
            var serializer = new JavaScriptSerializer();
            return serializer.Deserialize<Dictionary<string, object>>(text);
        }

        /// <summary>
        /// Returns true both when the key is missing and when its value is JSON null.
        /// </summary>
        public static bool IsNullOrNotFound(Dictionary<string, object> json, string key)
        {
            return !json.TryGetValue(key, out var v) || v == null;
        }

        /// <summary>
        /// ChangeType returns a value unchanged when it is already of type T, converts IConvertible
        /// values such as int to long, and throws for a null value or for other types.
        /// </summary>
        public static T Conv<T>(object value)
        {
            return (T)System.Convert.ChangeType(value, typeof(T));
        }
        public static System.Collections.ArrayList ConvToArray(object value)
        {
            return Conv<System.Collections.ArrayList>(value);
        }
        public static Dictionary<string, object> ConvToObject(object value)
        {
            return Conv<Dictionary<string, object>>(value);
        }
        public static T Get<T>(this Dictionary<string, object> json, string key)
        {
            return Conv<T>(json[key]);
        }
        public static System.Collections.ArrayList GetArray(this Dictionary<string, object> json, string key)
        {
            return ConvToArray(json[key]);
        }
        public static Dictionary<string, object> GetObject(Dictionary<string, object> json, string key)
        {
            return ConvToObject(json[key]);
        }
    }
}
