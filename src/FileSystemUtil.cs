/*
 * Encodes and decodes URI path text and checks whether a name is usable as a file name.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace home_file_manager;

public static class FileSystemUtil
{
    public static string EncodeUri(string text)
    {
        // Each run of characters other than letters, digits, '-', '.', '/' and '_' becomes its
        // UTF-8 bytes as %XX, e.g. "a b" becomes "a%20b"; slashes stay as they are.
        return Regex.Replace(text, "[^A-Za-z0-9\\-\\./_]+", match =>
        {
            return string.Concat(Encoding.UTF8.GetBytes(match.Groups[0].Value).Select(b => $"%{b:X2}"));
        });
    }

    public static string DecodeUri(string text)
    {
        return Uri.UnescapeDataString(text);
    }

    /// <summary>
    /// Rejects null, empty, a leading or trailing space, a trailing dot, control characters and
    /// &lt;&gt;:"/\|.
    /// </summary>
    public static bool CheckName(string name)
    {
        if (name == null || name == "")
        {
            return false;
        }
        if (name.StartsWith(" ") || name.EndsWith(" ") || name.EndsWith("."))
        {
            return false;
        }
        var match = Regex.Match(name, "[\\u0000-\\u001F<>:\"/\\\\|]");
        if (match.Success)
        {
            return false;
        }
        return true;
    }
}
