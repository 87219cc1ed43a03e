// Stand-in for the PelneNix licence server, which is not part of this code. It listens on the loopback address
// only and refuses every activation, as a licence server stand-in must: no key is ever accepted here.
using System.Net;
using System.Text.Json;

namespace PelneNix.LicenceServer;

public sealed class RefusingLicenceServer : IDisposable
{
    public const string Refusal = "This licence key can't be activated. Please check it, or contact PelneNix support.";

    private readonly HttpListener listener = new();

    public RefusingLicenceServer(int port)
    {
        Address = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Address.ToString());
        listener.Start();
        _ = Task.Run(Serve);
    }

    public Uri Address { get; }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception x) when (x is HttpListenerException or ObjectDisposedException) { return; }

            var activation = context.Request.HttpMethod == "POST" && context.Request.Url?.AbsolutePath == "/api/licence/activate";
            context.Response.StatusCode = activation ? 200 : 404;
            if (activation)
            {
                context.Response.ContentType = "application/json";
                await JsonSerializer.SerializeAsync(context.Response.OutputStream, new { success = false, message = Refusal });
            }
            context.Response.Close();
        }
    }

    public void Dispose() => listener.Close();
}
