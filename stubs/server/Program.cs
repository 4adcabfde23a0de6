// Stand-in for the document server that home-file-manager's Client talks to: WebDAV under /docs
// and the JSON API under /api/v1, both behind Digest authentication, and static files (health
// check, appcast, help and white paper) from wwwroot. It listens on 127.0.0.1 only and keeps its
// state in a data folder: the files under /docs as files, everything else in state.json.
//
//   dotnet run --project stubs/server -- [--port 18080] [--data server-data] [--users users.json]
//                                        [--auth-as USER]
//
// --auth-as serves every request as USER without a Digest challenge; only the tests use it (Mono's
// HttpClient cannot answer a Digest challenge).
using System.Net;
using DocumentServer;

var options = new Dictionary<string, string>();
for (var i = 0; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}
var port = int.Parse(options.GetValueOrDefault("port", "18080"));
var dataPath = Path.GetFullPath(options.GetValueOrDefault("data", "server-data"));
var usersPath = options.GetValueOrDefault("users", Path.Combine(AppContext.BaseDirectory, "users.json"));
var staticPath = Path.Combine(AppContext.BaseDirectory, "wwwroot");

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.UseKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, port);
    // Uploads are limited by the program's MaxUploadFileSize, not by the server.
    kestrel.Limits.MaxRequestBodySize = null;
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var server = new Server(new Accounts(usersPath), new Store(dataPath), staticPath, options.GetValueOrDefault("auth-as"));
app.Run(server.HandleAsync);
Console.WriteLine($"Listening on http://127.0.0.1:{port}/ with data in {dataPath}");
app.Run();
