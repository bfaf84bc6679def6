// Stand-in for the maker's update server, which cannot be had. It answers the app's update check
// with the newest of the versions it is given, and serves the downloads page the app opens.
//
//   dotnet run --project stubs/UpdateServer -- http://localhost:5080/ 1.0.0 1.2.0
//
// Then set VELNERO_UPDATE_SERVER=http://localhost:5080/ for the app.
using System.Net;
using System.Text;

if (args.Length < 2 || !args.Skip(1).All(text => Version.TryParse(text, out _)))
{
    Console.Error.WriteLine("usage: UpdateServer <prefix such as http://localhost:5080/> <version> [<version> ...]");
    return 1;
}

string prefix = args[0].EndsWith('/') ? args[0] : args[0] + "/";
Version latestVersion = args.Skip(1).Select(Version.Parse).Max()!;

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Serving version {latestVersion} at {prefix}");

while (true)
{
    HttpListenerContext context = await listener.GetContextAsync();
    (int status, string contentType, string body) = context.Request.Url?.AbsolutePath.TrimEnd('/') switch
    {
        "/latest-version" => (200, "text/plain", latestVersion.ToString()),
        "/downloads" => (200, "text/html", $"<!DOCTYPE html><html><body><h1>Downloads</h1><p>Version {latestVersion} is the latest version.</p></body></html>"),
        _ => (404, "text/plain", "not found"),
    };

    byte[] bytes = Encoding.UTF8.GetBytes(body);
    context.Response.StatusCode = status;
    context.Response.ContentType = contentType + "; charset=utf-8";
    context.Response.ContentLength64 = bytes.Length;
    await context.Response.OutputStream.WriteAsync(bytes);
    context.Response.Close();
}
