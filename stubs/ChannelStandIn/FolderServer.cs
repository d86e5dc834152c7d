// A stand-in for the release channel's server, written for this project's tests and local runs:
// it serves a folder's files over HTTP on 127.0.0.1.
using System.Net;
using System.Net.Sockets;

namespace ChannelStandIn;

public sealed class FolderServer : IDisposable
{
    private readonly string _folder;
    private readonly HttpListener _listener = new();

    public FolderServer(string folder) : this(folder, 0) { }

    // Port 0 picks a free port.
    internal FolderServer(string folder, int port)
    {
        _folder = Path.GetFullPath(folder);
        if (port == 0)
        {
            // HttpListener cannot bind port 0, so a free port is found first.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        BaseUri = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUri.ToString());
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public Uri BaseUri { get; }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private async Task Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
            string path = Path.GetFullPath(Path.Combine(_folder, relative));
            // Only files inside the folder are served.
            if (!path.StartsWith(_folder + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(path))
            {
                response.StatusCode = 404;
                return;
            }
            using var file = File.OpenRead(path);
            response.ContentLength64 = file.Length;
            await file.CopyToAsync(response.OutputStream);
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException) { }
        finally
        {
            try { response.Close(); } catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { }
        }
    }
}
