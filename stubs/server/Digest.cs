// HTTP Digest authentication (MD5, qop=auth) for the document server stand-in. Nonces carry their
// issue time and an HMAC, so any nonce this process issued within the last hour is accepted.
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace DocumentServer;

public class Digest
{
    private const string Realm = "home-file-manager";
    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);

    public void Challenge(HttpContext context)
    {
        var issued = DateTime.UtcNow.Ticks.ToString();
        var nonce = Convert.ToBase64String(Encoding.ASCII.GetBytes(issued + ":" + Sign(issued)));
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.Headers.WWWAuthenticate = $"Digest realm=\"{Realm}\", qop=\"auth\", algorithm=MD5, nonce=\"{nonce}\"";
    }

    public User? Authenticate(HttpContext context, Accounts accounts)
    {
        var header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var values = Regex.Matches(header.Substring(7), @"(\w+)=(?:""([^""]*)""|([^,\s]*))")
            .ToDictionary(match => match.Groups[1].Value.ToLowerInvariant(), match => match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value);
        var user = accounts.FindUser(values.GetValueOrDefault("username"));
        var nonce = values.GetValueOrDefault("nonce") ?? "";
        if (user == null || !IsValidNonce(nonce))
        {
            return null;
        }
        var ha1 = Md5($"{user.UserId}:{Realm}:{user.Password}");
        var ha2 = Md5($"{context.Request.Method}:{values.GetValueOrDefault("uri")}");
        var expected = values.GetValueOrDefault("qop") == "auth"
            ? Md5($"{ha1}:{nonce}:{values.GetValueOrDefault("nc")}:{values.GetValueOrDefault("cnonce")}:auth:{ha2}")
            : Md5($"{ha1}:{nonce}:{ha2}");
        return expected == values.GetValueOrDefault("response") ? user : null;
    }

    private bool IsValidNonce(string nonce)
    {
        try
        {
            var parts = Encoding.ASCII.GetString(Convert.FromBase64String(nonce)).Split(':');
            return parts.Length == 2 && parts[1] == Sign(parts[0])
                && DateTime.UtcNow - new DateTime(long.Parse(parts[0]), DateTimeKind.Utc) < TimeSpan.FromHours(1);
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private string Sign(string text) => Convert.ToHexString(HMACSHA256.HashData(_secret, Encoding.ASCII.GetBytes(text)));

    private static string Md5(string text) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
