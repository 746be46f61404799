// Stand-in for the host program on the other end of the licensing client's named pipe (the Unity
// Editor or Hub). It does the host's part only: connect, handshake, send requests, print answers.
//
//   dotnet run --project stubs/IpcClient -- <pipeName> '<request JSON>' ...
//   dotnet run --project stubs/IpcClient -- <pipeName> --notifications
using System.IO.Pipes;
using System.Text;
using Unity.Licensing.Ipc;
using Unity.Licensing.Ipc.Messages;
using Unity.Licensing.Platform;

var listen = args.Contains("--notifications");
var rest = args.Where(a => a != "--notifications").ToArray();
if (rest.Length < 1)
{
    Console.Error.WriteLine("usage: IpcClient <pipeName> ['<request JSON>' ...] | <pipeName> --notifications");
    return 2;
}

var pipeName = listen ? rest[0] + "-notifications" : rest[0];
await using var pipe = new NamedPipeClientStream(".", PlatformHelper.GetServerPipePath(pipeName), PipeDirection.InOut,
    PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
await pipe.ConnectAsync(10000);
await using var messages = pipe.GetMessagesAsync().GetAsyncEnumerator();

if (listen)
{
    Console.WriteLine("Listening on " + pipeName + ", press Ctrl-C to stop.");
    while (await messages.MoveNextAsync())
    {
        Console.WriteLine(Encoding.UTF8.GetString(messages.Current));
    }
    return 0;
}

var handshake = new HandshakeRequest { Id = "0", ProtocolVersion = IpcConst.Version.ToString(), UserAgent = "IpcClient/1.0" };
var requests = new List<byte[]> { new JsonSerializer().Serialize(handshake) };
requests.AddRange(rest.Skip(1).Select(Encoding.UTF8.GetBytes));
foreach (var request in requests)
{
    Console.WriteLine("> " + Encoding.UTF8.GetString(request));
    await pipe.WriteMessageAsync(request);
    if (!await messages.MoveNextAsync())
    {
        Console.Error.WriteLine("The server closed the pipe.");
        return 1;
    }
    Console.WriteLine("< " + Encoding.UTF8.GetString(messages.Current));
}
return 0;
