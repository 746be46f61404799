// Stand-in for the Unity Licensing Server (floating and borrow leases, /v2/license/sync, server PACL, remote audit)
// and for the Genesis and configuration/PACL download hosts: it listens on 127.0.0.1:<port> and refuses every
// request with 403 and an application/problem+json body. Given a folder, it also serves the download hosts: a GET
// whose path is outside /v1/ and /v2/ and names a file inside that folder (e.g. /production, /production.xml) is
// answered 200 with the file (application/xml for .xml, else application/json).
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length is < 1 or > 2 || !int.TryParse(args[0], out var port) || port < 1 || port > 65535)
{
    Console.Error.WriteLine("Usage: LicensingServer <port> [folder]");
    return 2;
}

var folder = args.Length == 2 ? Path.GetFullPath(args[1]) : null;
var prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Licensing server stand-in listening on {prefix} (refuses every request with 403{(folder == null ? "" : $", serves the files in {folder}")})");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        await context.Request.InputStream.CopyToAsync(Stream.Null);
        var response = context.Response;
        var file = folder == null ? null : Path.GetFullPath(Path.Join(folder, Uri.UnescapeDataString(context.Request.Url?.AbsolutePath ?? "")));
        var relative = file == null ? null : Path.GetRelativePath(folder, file).Replace('\\', '/');
        if (context.Request.HttpMethod == "GET" && relative != null && File.Exists(file)
            && relative != ".." && !relative.StartsWith("../") && !Path.IsPathRooted(relative)
            && !relative.StartsWith("v1/") && !relative.StartsWith("v2/"))
        {
            response.StatusCode = 200;
            response.ContentType = file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) ? "application/xml" : "application/json";
            var content = await File.ReadAllBytesAsync(file);
            response.ContentLength64 = content.Length;
            await response.OutputStream.WriteAsync(content);
            response.Close();
            continue;
        }

        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["type"] = "https://tools.ietf.org/html/rfc7231#section-6.5.3",
            ["title"] = "Forbidden",
            ["status"] = 403,
            ["detail"] = "The licensing server stand-in refuses every request.",
            ["instance"] = context.Request.Url?.AbsolutePath,
        });
        response.StatusCode = 403;
        response.ContentType = "application/problem+json";
        response.ContentEncoding = Encoding.UTF8;
        response.ContentLength64 = body.Length;
        await response.OutputStream.WriteAsync(body);
        response.Close();
    }
    catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
    {
        // the caller went away, or HttpListener already answered a malformed request itself (e.g. 411)
    }
}
