// Stand-in base: a small HTTP server on 127.0.0.1 (HttpListener) that the licence and update stand-ins build on.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Copyra.Stubs;

public abstract class StubServer : IDisposable
{
    protected static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpListener _listener = new();

    /// <summary>Base address, e.g. http://127.0.0.1:5123/ ; port 0 takes a free loopback port.</summary>
    public string Url { get; }

    protected StubServer(int port)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            try
            {
                var (status, body) = Handle(context.Request);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch (Exception ex)
            {
                context.Response.StatusCode = 500;
                Console.Error.WriteLine(ex);
            }
            context.Response.Close();
        }
    }

    /// <summary>Answers one request with a status code and a JSON body.</summary>
    protected abstract (int Status, string Body) Handle(HttpListenerRequest request);

    public void Dispose() => _listener.Close();
}
