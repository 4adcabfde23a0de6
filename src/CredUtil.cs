/*
 * Packs a username and password into Base64-wrapped JSON and back, and removes a saved entry by
 * username from a string collection.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;

namespace home_file_manager {

    public static class CredUtil {

        public static string Encode(string username, string password) {
            var json = JsonUtil.Encode(new Dictionary<string, object>() { { "username", username }, { "password", password } });
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        }

        public static Tuple<string, string> Decode(string text) {
            // Invalid Base64 makes Convert.FromBase64String throw a FormatException.
            var json = Encoding.UTF8.GetString(Convert.FromBase64String(text));
            var obj = JsonUtil.DecodeAsObject(json);
            var username = JsonUtil.Get<string>(obj, "username");
            var password = JsonUtil.Get<string>(obj, "password");
            return Tuple.Create(username, password);
        }

        /// <summary>
        /// Only the first entry whose decoded username matches is removed; each entry before it is
        /// decoded on the way.
        /// </summary>
        public static void Remove(StringCollection texts, string username) {
            for (int i = 0; i < texts.Count; i++) {
                var (savedUsername, _) = Decode(texts[i]);
                if (savedUsername == username) {
                    texts.RemoveAt(i);
                    return;
                }
            }
        }
    }
}
