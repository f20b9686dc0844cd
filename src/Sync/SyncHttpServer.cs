/*
 * Accepts HTTP requests through an HttpListener and reads each body fully into memory. It passes
 * method, path, query, body and headers to the handler as a Request, then writes the handler's
 * Response back with its status, headers and content length. Start binds the port and launches the
 * accept loop, which runs until Dispose closes the listener. The Response helpers set the content
 * type for each body kind, with 200 as the status for every one except Fail.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace AnyPaste.Core.Sync;

/// <summary>
/// The sync API's HTTP server on every IPv4 interface; each request goes to the handler on its
/// own task. A handler that throws answers 500.
/// </summary>
public sealed class SyncHttpServer(ushort port, Func<SyncHttpServer.Request, SyncHttpServer.Response> handler) : IDisposable
{
    public sealed record Request(string Method, string Path, Dictionary<string, string> Query,
        byte[] Body, IReadOnlyDictionary<string, string> Headers)
    {
        /// <summary>
        /// Header names are matched without regard to case. An absent header yields the default
        /// pair, whose Value is null.
        /// </summary>
        public string? Header(string name) =>
            Headers.FirstOrDefault(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
    }

    public sealed record Response(int Status, Dictionary<string, string> Headers, byte[] Body)
    {
        public static Response Text(string text) =>
            new(200, new() { ["Content-Type"] = "text/plain; charset=utf-8" }, Encoding.UTF8.GetBytes(text));

        public static Response Json<T>(T value) =>
            new(200, new() { ["Content-Type"] = "application/json" }, Wire.JsonBytes(value));

        public static Response Bytes(byte[] body) =>
            new(200, new() { ["Content-Type"] = "application/octet-stream" }, body);

        /// <summary>
        /// Fail builds the JSON error body and then replaces the status. Its status defaults to
        /// 400.
        /// </summary>
        public static Response Fail(int errorCode, string message, int status = 400) =>
            Json(new WireFailResponse { ErrorCode = errorCode, Message = message }) with { Status = status };
    }

    private readonly HttpListener _listener = new();

    /// <summary>The bound port once started; a requested 0 takes a free one.</summary>
    public ushort Port { get; private set; }

    public void Start()
    {
        var bound = port;
        // For port 0, a throwaway TcpListener bound to port 0 is given a free port by the system.
        // That port is read and released before HttpListener binds to it, so the prefix names a
        // concrete port that Port can report.
        if (bound == 0)
        {
            var probe = new TcpListener(IPAddress.Any, 0);
            probe.Start();
            bound = (ushort)((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        _listener.Prefixes.Add($"http://*:{bound}/");
        _listener.Start();
        // Port is set only after the listener has started, so a Start that throws leaves it at 0.
        Port = bound;
        // The loop is not awaited; Start returns as soon as the listener is listening.
        _ = AcceptLoop();
    }

    private async Task AcceptLoop()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            // Each request is served on the thread pool, so a slow handler does not hold up
            // accepting the next one.
            _ = Task.Run(() => Serve(context));
        }
    }

    private void Serve(HttpListenerContext context)
    {
        try
        {
            var http = context.Request;
            using var body = new MemoryStream();
            http.InputStream.CopyTo(body);
            // OfType<string> drops null keys, such as a query part that has no name.
            var query = http.QueryString.AllKeys.OfType<string>().ToDictionary(k => k, k => http.QueryString[k]!);
            var headers = http.Headers.AllKeys.OfType<string>().ToDictionary(k => k, k => http.Headers[k]!);
            Response response;
            try { response = handler(new Request(http.HttpMethod, http.Url!.AbsolutePath, query, body.ToArray(), headers)); }
            catch (Exception e) { response = Response.Fail(0, e.Message, 500); }

            context.Response.StatusCode = response.Status;
            foreach (var (name, value) in response.Headers) context.Response.Headers[name] = value;
            // The length is set before the body is written, so the whole response goes out with a
            // known size.
            context.Response.ContentLength64 = response.Body.Length;
            context.Response.OutputStream.Write(response.Body);
            context.Response.Close();
        }
        catch (Exception e) when (e is HttpListenerException or IOException or ObjectDisposedException)
        {
            // The caller went away mid-exchange.
        }
    }

    /// <summary>
    /// Closing the listener makes the pending GetContextAsync throw, which ends AcceptLoop.
    /// </summary>
    public void Dispose() => _listener.Close();
}
