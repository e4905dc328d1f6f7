// Stand-in for the phone's web view under BlazorWebView: a real WebViewManager over the app's own
// services serves the app on 127.0.0.1 (port SELDENEX_PORT, default 5080) to any browser. The host
// page gets a shim that carries the WebViewManager's messages over a WebSocket
// (window.external.sendMessage / receiveMessage) and calls Blazor.start(); a hidden frame that loads
// until the first render holds the page's load event, so a headless screenshot shows the app.
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Microsoft.AspNetCore.Components.WebView.Maui
{
    public partial class BlazorWebView
    {
        private const string Shim = """
            <script>
            (function () {
              var socket = new WebSocket('ws://' + location.host + '/_webview'), receivers = [], pending = [], started = false;
              var hold = document.createElement('iframe');
              hold.src = '/_hold';
              hold.hidden = true;
              document.documentElement.appendChild(hold);
              window.external = {
                sendMessage: function (m) { if (socket.readyState === 1) socket.send(m); else pending.push(m); },
                receiveMessage: function (callback) { receivers.push(callback); }
              };
              function start() {
                if (started || socket.readyState !== 1 || !window.Blazor) return;
                started = true;
                pending.splice(0).forEach(function (m) { socket.send(m); });
                Blazor.start();
              }
              socket.onopen = start;
              document.addEventListener('DOMContentLoaded', start);
              socket.onmessage = function (e) {
                if (e.data.indexOf('__navigate:') === 0) { location.href = e.data.substring(11); return; }
                receivers.forEach(function (callback) { callback(e.data); });
                if (e.data.indexOf('["RenderBatch"') > 0) hold.remove();
              };
            })();
            </script>
            """;

        /// <summary>The address the app is served at, once started.</summary>
        public Uri? Address { get; private set; }

        /// <summary>Ends when the server has stopped (on SIGINT or SIGTERM), once started.</summary>
        public Task Stopped { get; private set; } = Task.CompletedTask;

        /// <summary>Serves the host page's folder and the root components until the server stops.</summary>
        public void Start(IServiceProvider services)
        {
            var hostPage = HostPage ?? "wwwroot/index.html";
            var files = new PhysicalFileProvider(Path.Combine(AppContext.BaseDirectory, Path.GetDirectoryName(hostPage)!));
            var pageName = Path.GetFileName(hostPage);
            var port = int.TryParse(Environment.GetEnvironmentVariable("SELDENEX_PORT"), out var p) ? p : 5080;
            var baseUri = new Uri($"http://127.0.0.1:{port}/");

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
            var app = builder.Build();
            app.UseWebSockets();

            var content = new SocketWebViewManager(services, baseUri, files, pageName, null);
            ((IApplicationBuilder)app).Map("/_webview", socketApp => socketApp.Run(async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                // Each WebSocket connection, one per browser page, gets its own manager with fresh
                // root components, so every open tab runs its own copy of the app; MAUI's
                // BlazorWebView instead has one manager for its one native web view.
                await using var manager = new SocketWebViewManager(services, baseUri, files, pageName, socket);
                foreach (var root in RootComponents)
                    await manager.Dispatcher.InvokeAsync(() => manager.AddRootComponentAsync(root.ComponentType!, root.Selector!, ParameterView.Empty));
                using var ended = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
                await manager.RunAsync(ended.Token);
            }));
            // The page's hidden frame: answered when the page removes it, after 10 s or when the server stops.
            ((IApplicationBuilder)app).Map("/_hold", holdApp => holdApp.Run(context =>
                Task.Delay(10000, context.RequestAborted).WaitAsync(app.Lifetime.ApplicationStopping).ContinueWith(_ => { })));
            app.Run(async context =>
            {
                if (!content.TryServe(baseUri + context.Request.Path.Value!.TrimStart('/'), out var status, out var body, out var headers))
                {
                    context.Response.StatusCode = StatusCodes.Status404NotFound;
                    return;
                }

                context.Response.StatusCode = status;
                foreach (var header in headers.Where(h => h.Key != "Content-Length"))
                    context.Response.Headers[header.Key] = header.Value;
                if (headers.TryGetValue("Content-Type", out var type) && type.StartsWith("text/html"))
                {
                    var page = await new StreamReader(body).ReadToEndAsync();
                    await context.Response.WriteAsync(page.Replace("</head>", Shim + "</head>"));
                }
                else
                {
                    await body.CopyToAsync(context.Response.Body);
                }
            });
            // Blocks until Kestrel listens, so a port already in use makes it throw here; the real
            // BlazorWebView has no Start and serves nothing over HTTP.
            app.StartAsync().GetAwaiter().GetResult();
            Stopped = app.WaitForShutdownAsync();

            Address = baseUri;
            Console.WriteLine($"SeldeNex is served at {baseUri}");
        }
    }

    internal sealed class SocketWebViewManager(IServiceProvider services, Uri baseUri, IFileProvider files, string hostPage, WebSocket? socket)
        : WebViewManager(services, Dispatcher.CreateDefault(), baseUri, files, new Web.JSComponentConfigurationStore(), hostPage)
    {
        private readonly Channel<string> _outgoing = Channel.CreateUnbounded<string>();

        /// <summary>
        /// Navigation goes to the browser as a text message starting "__navigate:", which the shim
        /// turns into a change of location.href, where MAUI would navigate its native web view.
        /// </summary>
        protected override void NavigateCore(Uri absoluteUri) => _outgoing.Writer.TryWrite("__navigate:" + absoluteUri);

        protected override void SendMessage(string message) => _outgoing.Writer.TryWrite(message);

        /// <summary>A file of the app, or the host page for any other address.</summary>
        public bool TryServe(string url, out int status, out Stream body, out IDictionary<string, string> headers)
            => TryGetResponseContent(url, true, out status, out _, out body, out headers);

        /// <summary>Carries messages both ways until the browser page goes away.</summary>
        public async Task RunAsync(CancellationToken cancellationToken)
        {
            var sending = Task.Run(async () =>
            {
                await foreach (var message in _outgoing.Reader.ReadAllAsync(cancellationToken))
                    await socket!.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, cancellationToken);
            }, cancellationToken);

            var buffer = new byte[65536];
            using var message = new MemoryStream();
            try
            {
                while (socket!.State == WebSocketState.Open)
                {
                    var result = await socket.ReceiveAsync(buffer, cancellationToken);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;
                    var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                    message.SetLength(0);
                    await Dispatcher.InvokeAsync(() => MessageReceived(baseUri, text));
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }

            _outgoing.Writer.TryComplete();
            await sending.ContinueWith(_ => { });
        }
    }
}
