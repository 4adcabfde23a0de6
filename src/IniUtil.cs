/*
 * Turns key=value lines into a dictionary with trimmed keys and values, skipping every line that
 * has no '='.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace home_file_manager
{
    public static class IniUtil
    {
        public static Dictionary<string, string> Parse(string source)
        {
            var result = new Dictionary<string, string>();
            // Splits on "\n" only; a trailing "\r" from CRLF input is removed by the Trim below.
            var lines = source.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
            {
                // The key part cannot contain '=', so the first '=' splits: "a=b=c" gives key "a"
                // and value "b=c".
                var match = Regex.Match(line, "^([^=]*)=(.*)$");
                if (!match.Success) continue;

                // Add throws when a key repeats, so duplicate keys make the whole parse fail.
                result.Add(match.Groups[1].Value.Trim(), match.Groups[2].Value.Trim());
            }
            return result;
        }
    }
}
