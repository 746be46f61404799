// Stand-in for the Unity Licensing Server (floating and borrow leases, /v2/license/sync, server PACL, remote audit)
// and for the Genesis and configuration/PACL download hosts: it listens on 127.0.0.1:<port> and refuses every
// request with 403 and an application/problem+json body.
using System.Net;
using System.Text;
using System.Text.Json;

if (args.Length != 1 || !int.TryParse(args[0], out var port) || port < 1 || port > 65535)
{
    Console.Error.WriteLine("Usage: LicensingServer <port>");
    return 2;
}

var prefix = $"http://127.0.0.1:{port}/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Licensing server stand-in listening on {prefix} (refuses every request with 403)");

while (true)
{
    var context = await listener.GetContextAsync();
    try
    {
        await context.Request.InputStream.CopyToAsync(Stream.Null);
        var body = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["type"] = "https://tools.ietf.org/html/rfc7231#section-6.5.3",
            ["title"] = "Forbidden",
            ["status"] = 403,
            ["detail"] = "The licensing server stand-in refuses every request.",
            ["instance"] = context.Request.Url?.AbsolutePath,
        });
        var response = context.Response;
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
