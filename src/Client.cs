/*
 * Wraps a WebDAV file server and its JSON REST API behind one object that holds Digest credentials
 * for a base URI. Most calls build a fresh HttpClient through MakeClient, which applies the
 * current proxy, User-Agent and timeout settings, sends one request, and logs the method, path and
 * status. Non-success statuses mostly become ClientException, with a few exceptions: CheckProxy
 * and Head return bools, the string Get returns null on 404, and CheckShareConfig swallows errors.
 * WebDAV calls append an encoded path to the base URI. The REST helpers strip a leading "/docs"
 * and go through ApiGet, ApiPost, ApiPut or ApiDelete. The user and share-config properties keep
 * their defaults until ApiGetCurrentPortalAndUser or CheckShareConfig has been awaited.
 */
using NLog;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace home_file_manager
{
    /// <summary>
    /// Credentials are fixed at construction, but the user and share-config properties are
    /// rewritten by later calls, so they reflect whichever of those calls finished last.
    /// </summary>
    public class Client
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lock duration in seconds, used by the Lock and RefreshLock overloads that take no
        /// timeout; it is sent as "Second-3600".
        /// </summary>
        public static readonly int DefaultLockTimeout = 3600;

        private readonly string _baseUri;
        /// <summary>
        /// Registered under the base URI with the "Digest" scheme, so the handler offers these
        /// credentials only for URIs under that prefix and for Digest challenges.
        /// </summary>
        private readonly CredentialCache _credentialCache;

        public string Username { get; }
        /// <summary>
        /// Filled from the "user" object by ApiGetCurrentPortalAndUser; null until then.
        /// </summary>
        public string UserType { get; private set; }
        public string FamilyName { get; private set; }
        public string FirstName { get; private set; }
        /// <summary>
        /// The three ShareConfig flags are set only by CheckShareConfig and stay false until it
        /// finds the matching keys.
        /// </summary>
        public bool ShareConfigDisabled { get; private set; }
        public bool ShareConfigEmail { get; private set; }
        public bool ShareConfigAccessKey { get; private set; }

        /// <summary>
        /// new Uri throws UriFormatException if baseUri is not an absolute URI. The password is
        /// kept only inside the credential cache.
        /// </summary>
        public Client(string baseUri, string username, string password)
        {
            _baseUri = baseUri;
            _credentialCache = new CredentialCache
            {
                { new Uri(_baseUri), "Digest", new NetworkCredential(username, password) }
            };
            Username = username;
        }

        /// <summary>
        /// Reads the proxy settings on every call, so a changed setting applies to the next request
        /// without recreating the Client.
        /// </summary>
        private HttpClient MakeClient()
        {
            return MakeClient(Settings.Default.ProxyType, Settings.Default.ProxyUrl, Settings.Default.ProxyPort);
        }

        /// <summary>
        /// Builds a handler-backed client for one request. Every caller disposes it with using, and
        /// that also disposes the handler.
        /// </summary>
        private HttpClient MakeClient(string inputProxyType, string inputProxyUrl, string inputProxyPort)
        {
            var httpClientHandler = new HttpClientHandler
            {
                Credentials = _credentialCache,
            };
            // The comparison is exact and case-sensitive. Any other value, including null, falls
            // through to the system proxy.
            if (inputProxyType == "ManualProxy")
            {
                httpClientHandler.UseProxy = true;
                // The port must parse as 0–65535: "8080" gives WebProxy(url, 8080). An empty,
                // non-numeric or out-of-range value such as "70000" uses the single-argument
                // constructor, so only the URL string decides the port.
                if (ushort.TryParse(inputProxyPort, out var port))
                {
                    httpClientHandler.Proxy = new WebProxy(inputProxyUrl, port);
                }
                else
                {
                    httpClientHandler.Proxy = new WebProxy(inputProxyUrl);
                }
            }
            else
            {
                // Both branches turn the proxy on; the non-manual case defers to the operating
                // system's proxy configuration.
                httpClientHandler.UseProxy = true;
                httpClientHandler.Proxy = WebRequest.GetSystemWebProxy();
            }
            var httpClient = new HttpClient(httpClientHandler);

            // The default agent is cleared first so the only User-Agent is "title/version" from
            // the assembly.
            httpClient.DefaultRequestHeaders.UserAgent.Clear();
            httpClient.DefaultRequestHeaders.Add("User-Agent", AssemblyUtil.GetTitle() + "/" + AssemblyUtil.GetVersion().ToString());
            // A setting of zero or less leaves HttpClient's built-in default timeout in place.
            if (Settings.Default.DefaultHttpTimeout > 0)
            {
                httpClient.Timeout = TimeSpan.FromSeconds(Settings.Default.DefaultHttpTimeout);
            }

            return httpClient;
        }

        /// <summary>
        /// Tests whether the given proxy settings can reach the server, without touching the saved
        /// settings. Here the timeout is in milliseconds, not seconds as in the settings.
        /// </summary>
        public async Task<bool> CheckProxy(string proxyType, string proxyUrl, string proxyPort, double timeout)
        {
            using (var client = MakeClient(proxyType, proxyUrl, proxyPort))
            {
                try
                {
                    // A timeout of zero or less keeps the DefaultHttpTimeout already applied by
                    // MakeClient.
                    if (timeout > 0)
                    {
                        client.Timeout = TimeSpan.FromMilliseconds(timeout);
                    }

                    var uri = $"{_baseUri}/health/flg.txt";
                    var response = await client.GetAsync(uri);
                    _logger.ForDebugEvent().Message("GET {uri} {statusCode}", uri, response.StatusCode).Log();
                    // A 404 still counts as success, because the request crossed the proxy and a
                    // server answered. Only other error statuses give false.
                    return response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.NotFound;
                }
                catch (Exception ex)
                {
                    // Any failure, including a timeout or a proxy connection error, is logged and
                    // reported as false instead of thrown.
                    _logger.ForWarnEvent().Exception(ex).Log();
                    return false;
                }
            }
        }

        /// <summary>
        /// Also updates UserType, FamilyName and FirstName as a side effect of
        /// ApiGetCurrentPortalAndUser.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> GetCurrentPortal()
        {
            return JsonUtil.GetObject(await ApiGetCurrentPortalAndUser(), "portal");
        }

        /// <summary>
        /// Loads the server's share settings into the three ShareConfig flags.
        /// </summary>
        public async Task CheckShareConfig()
        {
            try
            {
                // The string Get returns null for 404, so a missing file leaves every flag as it
                // was.
                var shareConfigIni = await Get("/docs/Canon/.settings/share-config.ini");
                _logger.ForDebugEvent().Message("share-config: {config}", shareConfigIni).Log();
                if (shareConfigIni == null)
                {
                    return;
                }
                var shareConfig = IniUtil.Parse(shareConfigIni);
                // A flag changes only when its key is present, so an absent key keeps the previous
                // value rather than resetting it.
                if (shareConfig.TryGetValue("suppress-file-share", out var suppress))
                {
                    // Any value other than null, empty or "0" means true: "1" or "yes" give true,
                    // while "0" or "" give false. The same rule applies to email and password.
                    ShareConfigDisabled = suppress != null && suppress != "" && suppress != "0";
                }
                if (shareConfig.TryGetValue("email", out var email))
                {
                    ShareConfigEmail = email != null && email != "" && email != "0";
                }
                if (shareConfig.TryGetValue("password", out var password))
                {
                    ShareConfigAccessKey = password != null && password != "" && password != "0";
                }
            }
            catch (Exception ex)
            {
                // Other HTTP errors and parse failures are logged and swallowed, leaving the flags
                // partly or wholly unchanged.
                _logger.ForErrorEvent().Exception(ex).Log();
            }
        }

        /// <summary>
        /// Lists properties of a resource, and of its children when depth is 1, as a DAV
        /// multistatus document.
        /// </summary>
        public async Task<XDocument> Propfind(string path, int depth)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                // The depth value is sent as its decimal string, for example 0 for the item alone
                // or 1 for the item and its direct members.
                request.Headers.Add("Depth", depth.ToString());
                var xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<D:propfind xmlns:D=""DAV:"">
    <D:allprop/>
</D:propfind>";
                request.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("PROPFIND {path} {depth} {statusCode}", path, depth, response.StatusCode).Log();
                // The body is read before the status check so that an error response's text can
                // travel inside the ClientException.
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }
                // A success body that is not well-formed XML makes XDocument.Parse throw
                // XmlException.
                return XDocument.Parse(responseText);
            }
        }

        /// <summary>
        /// Reports existence as a bool: any non-success status gives false. Transport exceptions
        /// still propagate.
        /// </summary>
        public async Task<bool> Head(string path)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Head, $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("HEAD {path} {statusCode}", path, response.StatusCode).Log();
                return response.IsSuccessStatusCode;
            }
        }

        /// <summary>
        /// Downloads a resource straight to a file on disk.
        /// </summary>
        public async Task Get(string path, string outputPath)
        {
            using (var client = MakeClient())
            {
                // ResponseHeadersRead lets the body be streamed to disk instead of buffered in
                // memory first.
                var response = await client.GetAsync($"{_baseUri}{FileSystemUtil.EncodeUri(path)}", HttpCompletionOption.ResponseHeadersRead);
                _logger.ForDebugEvent().Message("GET {path} {statusCode}", path, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    // The status is checked before the output file is opened, so a failed request
                    // leaves any existing file at outputPath untouched.
                    throw new ClientException(response.StatusCode, null);
                }

                using (var inputStream = await response.Content.ReadAsStreamAsync())
                using (var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
                {
                    await inputStream.CopyToAsync(outputStream);
                }
            }
        }

        /// <summary>
        /// Returns the body as text, or null for 404; every other error status throws.
        /// </summary>
        public async Task<string> Get(string path)
        {
            using (var client = MakeClient())
            {
                var response = await client.GetAsync($"{_baseUri}{FileSystemUtil.EncodeUri(path)}", HttpCompletionOption.ResponseHeadersRead);
                _logger.ForDebugEvent().Message("GET {path} {statusCode}", path, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    if (response.StatusCode == HttpStatusCode.NotFound)
                    {
                        return null;
                    }
                    throw new ClientException(response.StatusCode, null);
                }
                return await response.Content.ReadAsStringAsync();
            }
        }

        /// <summary>
        /// Uploads a local file with a streamed request body.
        /// </summary>
        public async Task Put(string path, string inputPath)
        {
            var  info = new System.IO.FileInfo(inputPath);
            // The size limit is checked before any connection is made. The exception message
            // embeds the limit as formatted by ListItem.SizeToString.
            if (info.Length > Settings.Default.MaxUploadFileSize)
            {
                throw new Exception($"アップロードできるファイルサイズは {ListItem.SizeToString(Settings.Default.MaxUploadFileSize, 0)} までです");
            }

            using (var client = MakeClient())
            {
                // UploadHttpTimeout replaces the default timeout only when positive, letting large
                // uploads run longer than ordinary requests.
                if (Settings.Default.UploadHttpTimeout > 0)
                {
                    client.Timeout = TimeSpan.FromSeconds(Settings.Default.UploadHttpTimeout);
                }

                // ReadWrite and Delete sharing let other processes keep writing to or deleting the
                // file while it is being read for upload.
                using (Stream stream = new FileStream(inputPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 8192, true))
                using (var streamContent = new StreamContent(stream))
                {
                    try
                    {
                        _logger.ForDebugEvent().Message("{uri}", $"{_baseUri}{FileSystemUtil.EncodeUri(path)}").Log();
                        var response = await client.PutAsync($"{_baseUri}{FileSystemUtil.EncodeUri(path)}", streamContent);
                        _logger.ForDebugEvent().Message("PUT {path} {statusCode}", path, response.StatusCode).Log();
                        if (!response.IsSuccessStatusCode)
                        {
                            throw new ClientException(response.StatusCode, null);
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.ForErrorEvent().Exception(ex).Log();
                        throw;
                    }
                }
            }
        }

        public async Task Delete(string path)
        {
            using (var client = MakeClient())
            {
                var response = await client.DeleteAsync($"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                _logger.ForDebugEvent().Message("DELETE {path} {statusCode}", path, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, null);
                }
            }
        }

        /// <summary>
        /// Under WebDAV, MKCOL creates a single collection and the server rejects it when the
        /// parent is missing. That rejection surfaces here as ClientException.
        /// </summary>
        public async Task Mkcol(string path)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("MKCOL"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("MKCOL {path} {statusCode}", path, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, null);
                }
            }
        }

        /// <summary>
        /// Server-side copy. The destination is an absolute URI on the same base, and Overwrite is
        /// sent as "T" or "F".
        /// </summary>
        public async Task Copy(string path, string destinationPath, bool overwrite = true)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("COPY"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                request.Headers.Add("Destination", $"{_baseUri}{FileSystemUtil.EncodeUri(destinationPath)}");
                // With "F", WebDAV servers refuse to replace an existing destination, which
                // arrives as ClientException.
                request.Headers.Add("Overwrite", overwrite ? "T" : "F");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("COPY {path} {destinationPath} {statusCode}", path, destinationPath, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, null);
                }
            }
        }

        /// <summary>
        /// Server-side move or rename, with the same Destination and Overwrite handling as Copy.
        /// </summary>
        public async Task Move(string path, string destinationPath, bool overwrite = true)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("MOVE"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                request.Headers.Add("Destination", $"{_baseUri}{FileSystemUtil.EncodeUri(destinationPath)}");
                request.Headers.Add("Overwrite", overwrite ? "T" : "F");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("MOVE {path} {destinationPath} {statusCode}", path, destinationPath, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, null);
                }
            }
        }

        /// <summary>
        /// Takes an exclusive write lock and returns its token, which RefreshLock and Unlock need.
        /// </summary>
        public async Task<string> Lock(string path, int timeout)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("LOCK"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                // The timeout in seconds is sent as "Second-n", for example 3600 becomes
                // "Second-3600".
                request.Headers.Add("Timeout", "Second-" + timeout.ToString());
                var xml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<D:lockinfo xmlns:D=""DAV:"">
  <D:lockscope>
    <D:exclusive/>
  </D:lockscope>
  <D:locktype>
    <D:write/>
  </D:locktype>
</D:lockinfo>";
                request.Content = new StringContent(xml, Encoding.UTF8, "application/xml");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("LOCK {path} {timeout} {statusCode}", path, timeout, response.StatusCode).Log();
                var responseText = await response.Content.ReadAsStringAsync();
                _logger.ForDebugEvent().Message("LOCK {content}", responseText).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }

                var doc = XDocument.Parse(responseText);
                XNamespace ns = "DAV:";
                // First throws InvalidOperationException when the response has no locktoken
                // element. A locktoken without href yields null. The token is trimmed so callers
                // can wrap it in angle brackets.
                return doc.Descendants(ns + "locktoken").First().Element(ns + "href")?.Value.Trim();
            }
        }

        public async Task<string> Lock(string path)
        {
            return await Lock(path, DefaultLockTimeout);
        }

        /// <summary>
        /// Extends an existing lock. It sends no body, only the If header naming the token, and
        /// returns the token found in the response.
        /// </summary>
        public async Task<string> RefreshLock(string path, int timeout, string token)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("LOCK"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                request.Headers.Add("Timeout", "Second-" + timeout.ToString());
                // The token is wrapped as a tagged list: token "t1" becomes "(<t1>)".
                request.Headers.Add("If", "(<" + token + ">)");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("LOCK (REFRESH) {path} {timeout} {token} {statusCode}", path, timeout, token, response.StatusCode).Log();
                var responseText = await response.Content.ReadAsStringAsync();
                _logger.ForDebugEvent().Message("LOCK (REFRESH) {content}", responseText).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }

                var doc = XDocument.Parse(responseText);
                XNamespace ns = "DAV:";
                // Parsed the same way as in Lock, so a response without a locktoken element
                // throws.
                return doc.Descendants(ns + "locktoken").First().Element(ns + "href")?.Value.Trim();
            }
        }

        public async Task<string> RefreshLock(string path, string token)
        {
            return await RefreshLock(path, DefaultLockTimeout, token);
        }

        public async Task Unlock(string path, string token)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(new HttpMethod("UNLOCK"), $"{_baseUri}{FileSystemUtil.EncodeUri(path)}");
                // The token is sent in angle brackets: "t1" becomes "<t1>".
                request.Headers.Add("Lock-Token", "<" + token + ">");
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("UNLOCK {path} {statusCode}", path, response.StatusCode).Log();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, null);
                }
            }
        }

        /// <summary>
        /// Builds an application/x-www-form-urlencoded string, also used as a query string. Pairs
        /// come in the dictionary's enumeration order.
        /// </summary>
        public string MakeFormData(System.Collections.Generic.IDictionary<string, object> query)
        {
            var sb = new StringBuilder();
            var first = true;
            foreach (var kv in query)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append("&");
                }
                // Keys and values are escaped with EscapeDataString, so spaces become %20 and "&"
                // becomes %26.
                sb.Append(Uri.EscapeDataString(kv.Key));
                sb.Append("=");
                // Values go through ToString, so ints print as digits and bools as "True" or
                // "False". A null value throws NullReferenceException. An empty dictionary yields
                // "".
                sb.Append(Uri.EscapeDataString(kv.Value.ToString()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Sends a GET to an absolute URI and decodes the JSON body as an object.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGet(string uri, System.Collections.Generic.IDictionary<string, object> query = null)
        {
            using (var client = MakeClient())
            {
                // The query is appended after "?", which assumes the uri has no query yet. A null
                // or empty dictionary leaves the uri unchanged.
                if (query != null && query.Count > 0)
                {
                    uri += "?" + MakeFormData(query);
                }
                var response = await client.GetAsync(uri);
                _logger.ForDebugEvent().Message("GET {uri} {statusCode}", uri, response.StatusCode).Log();
                // The body is read before the status check so error responses carry their text
                // into ClientException.
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }
                return JsonUtil.DecodeAsObject(responseText);
            }
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetCurrentPortalAndUser()
        {
            // Besides returning the whole response, this caches the user's type and names on the
            // Client.
            var response = await ApiGet($"{_baseUri}/api/v1/currentPortalAndUser");
            var user = JsonUtil.GetObject(response, "user");
            // If the response has no "user" object, the previously cached values stay.
            if (user != null)
            {
                UserType = JsonUtil.Get<string>(user, "userType");
                FamilyName = JsonUtil.Get<string>(user, "familyName");
                FirstName = JsonUtil.Get<string>(user, "firstName");
            }
            return response;
        }

        /// <summary>
        /// The REST API addresses items relative to the repository root. "/docs/a/b.txt" becomes
        /// "/a/b.txt", giving ".../repository/0/{type}/path/a/b.txt".
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetInfo(string type, string path)
        {
            path = Regex.Replace(path, "^/docs", "");
            return await ApiGet($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}");
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetAuditLogs(string type, string path, int startIndex, int count)
        {
            path = Regex.Replace(path, "^/docs", "");
            // Paged by startIndex and count; with 0 and 20 the query is "startIndex=0&count=20".
            return await ApiGet($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:auditLogs", new System.Collections.Generic.Dictionary<string, object>
            {
                { "startIndex", startIndex },
                { "count", count },
            });
        }

        /// <summary>
        /// Requests one page of trash entries, most recently deleted first.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetTrashes(int startIndex, int count)
        {
            return await ApiGet($"{_baseUri}/api/v1/repository/0/trashes", new System.Collections.Generic.Dictionary<string, object>
            {
                { "startIndex", startIndex },
                { "count", count },
                { "orderBy", "deletedTime" },
                { "descendingOrder", "true" },
            });
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetRevisions(string type, string path)
        {
            path = Regex.Replace(path, "^/docs", "");
            return await ApiGet($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:revisions");
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetRoles(string parentRoleId)
        {
            // A null parent lists roles without a filter; otherwise the id is added to the query
            // as given, without escaping.
            if (parentRoleId == null)
            {
                return await ApiGet($"{_baseUri}/api/v1/roles");
            }
            return await ApiGet($"{_baseUri}/api/v1/roles?parentRoleId=" + parentRoleId);
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetRole(string id)
        {
            return await ApiGet($"{_baseUri}/api/v1/role/{id}");
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetRoleUsers(string id)
        {
            return await ApiGet($"{_baseUri}/api/v1/role/{id}/users");
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetUser(string id)
        {
            return await ApiGet($"{_baseUri}/api/v1/user/{id}");
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetPermissions(string type, string path)
        {
            path = Regex.Replace(path, "^/docs", "");
            return await ApiGet($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:permissions");
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiGetNotifications(string type, string path)
        {
            path = Regex.Replace(path, "^/docs", "");
            return await ApiGet($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:notifications");
        }

        /// <summary>
        /// Form-encodes the dictionary through MakeFormData, then posts it like the string
        /// overload.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiPost(string uri, System.Collections.Generic.IDictionary<string, object> form)
        {
            return await ApiPost(uri, MakeFormData(form));
        }

        /// <summary>
        /// Posts a prebuilt form body and decodes the JSON reply. Errors carry the response text.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiPost(string uri, string formData)
        {
            using (var client = MakeClient())
            {
                var request = new HttpRequestMessage(HttpMethod.Post, uri)
                {
                    Content = new StringContent(formData, Encoding.UTF8, "application/x-www-form-urlencoded"),
                };
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("POST {uri} {statusCode}", uri, response.StatusCode).Log();
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }
                return JsonUtil.DecodeAsObject(responseText);
            }
        }

        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiPostTrash(string type, string id)
        {
            // The empty dictionary yields an empty form body; the target is named entirely by the
            // URI.
            return await ApiPost($"{_baseUri}/api/v1/repository/0/trash/{type}/{id}", new System.Collections.Generic.Dictionary<string, object>
            {
            });
        }

        /// <summary>
        /// The caller supplies the form body already encoded, so it is sent unchanged.
        /// </summary>
        public async Task<System.Collections.Generic.Dictionary<string, object>> ApiPostShare(string formData)
        {
            return await ApiPost($"{_baseUri}/api/v1/share", formData);
        }

        /// <summary>
        /// Sends a form-encoded PUT. A success body is read but not returned.
        /// </summary>
        public async Task ApiPut(string uri, System.Collections.Generic.IDictionary<string, object> form)
        {
            using (var client = MakeClient())
            {
                var formData = MakeFormData(form);
                var request = new HttpRequestMessage(HttpMethod.Put, uri)
                {
                    Content = new StringContent(formData, Encoding.UTF8, "application/x-www-form-urlencoded"),
                };
                var response = await client.SendAsync(request);
                _logger.ForDebugEvent().Message("PUT {uri} {statusCode}", uri, response.StatusCode).Log();
                // The encoded form is logged at debug level after the status line.
                _logger.ForDebugEvent().Message("{content}", formData).Log();
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }
            }
        }

        /// <summary>
        /// The flag goes through MakeFormData, so it is sent as "autoRevision=True" or
        /// "autoRevision=False".
        /// </summary>
        public async Task ApiPutAutoRevision(string type, string path, bool autoRevision)
        {
            path = Regex.Replace(path, "^/docs", "");
            await ApiPut($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}", new System.Collections.Generic.Dictionary<string, object>
            {
                { "autoRevision", autoRevision },
            });
        }

        public async Task ApiPutInfo(string type, string path, System.Collections.Generic.Dictionary<string, object> form)
        {
            path = Regex.Replace(path, "^/docs", "");
            await ApiPut($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}", form);
        }

        /// <summary>
        /// Sets one role's or user's permission on the item; roleUserType and roleUserId are placed
        /// in the path without encoding.
        /// </summary>
        public async Task ApiPutPermission(string type, string path, string roleUserType, string roleUserId, System.Collections.Generic.Dictionary<string, object> form)
        {
            path = Regex.Replace(path, "^/docs", "");
            await ApiPut($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:permission/{roleUserType}/{roleUserId}", form);
        }

        public async Task ApiPutNotification(string type, string path, string roleUserType, string roleUserId, System.Collections.Generic.Dictionary<string, object> form)
        {
            path = Regex.Replace(path, "^/docs", "");
            await ApiPut($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:notification/{roleUserType}/{roleUserId}", form);
        }

        /// <summary>
        /// Sends a DELETE to an absolute URI. Any error text goes into ClientException, and a
        /// success body is discarded.
        /// </summary>
        public async Task ApiDelete(string uri)
        {
            using (var client = MakeClient())
            {
                var response = await client.DeleteAsync(uri);
                _logger.ForDebugEvent().Message("DELETE {uri} {statusCode}", uri, response.StatusCode).Log();
                var responseText = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode)
                {
                    throw new ClientException(response.StatusCode, responseText);
                }
            }
        }

        public async Task ApiDeleteTrash(string type, string id)
        {
            await ApiDelete($"{_baseUri}/api/v1/repository/0/trash/{type}/{id}");
        }

        /// <summary>
        /// Empties the whole trash in one request.
        /// </summary>
        public async Task ApiDeleteTrashes()
        {
            await ApiDelete($"{_baseUri}/api/v1/repository/0/trashes");
        }

        /// <summary>
        /// Removes one role's or user's permission entry, addressed the same way as in
        /// ApiPutPermission.
        /// </summary>
        public async Task ApiDeletePermission(string type, string path, string roleUserType, string roleUserId)
        {
            path = Regex.Replace(path, "^/docs", "");
            await ApiDelete($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:permission/{roleUserType}/{roleUserId}");
        }

        public async Task ApiDeleteNotification(string type, string path, string roleUserType, string roleUserId)
        {
            path = Regex.Replace(path, "^/docs", "");
            await ApiDelete($"{_baseUri}/api/v1/repository/0/{type}/path{FileSystemUtil.EncodeUri(path)}/:notification/{roleUserType}/{roleUserId}");
        }
    }
}
