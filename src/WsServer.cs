/*
 * Accepts TCP clients and performs the WebSocket upgrade by hand. It then wraps the stream in the
 * framework's WebSocket and passes a WsConn and the parsed query string to the connect callback.
 * Each client is served on its own task: handshake, then the callback, then the receive loop until
 * the peer goes away. WsConn allows one send at a time and joins fragmented frames into whole text
 * messages before raising OnText. OnClosed fires once the loop ends, for any reason.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;

namespace BmcHelper;

// WebSocket listener: RFC 6455 handshake here, framing by the framework's WebSocket
internal sealed class WsServer
{
    private readonly TcpListener _listener;
    private readonly Action<WsConn, Dictionary<string, string>> _onConnect;

    private WsServer(TcpListener listener, Action<WsConn, Dictionary<string, string>> onConnect)
    {
        _listener = listener;
        _onConnect = onConnect;
    }

    /// <summary>Listens on loopback unless an address is given; null when the port can't be had.</summary>
    public static WsServer? TryStart(int port, Action<WsConn, Dictionary<string, string>> onConnect, IPAddress? address = null)
    {
        // Binds to loopback by default, so only processes on this machine can connect unless the
        // caller passes another address.
        var listener = new TcpListener(address ?? IPAddress.Loopback, port);
        // Start throws SocketException when the port is already bound, and TryStart turns that
        // into a null return.
        try { listener.Start(); }
        catch (SocketException) { return null; }
        var server = new WsServer(listener, onConnect);
        // The accept loop is not awaited. It runs until Stop makes AcceptTcpClientAsync throw.
        _ = server.AcceptLoop();
        return server;
    }

    public void Stop() => _listener.Stop();

    private async Task AcceptLoop()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch { return; } // stopped
            // Each client is served on its own task, so a slow or stalled handshake never holds up
            // accepting the next client.
            _ = Task.Run(() => Serve(client));
        }
    }

    private async Task Serve(TcpClient client)
    {
        // The client is disposed only when Serve returns, which is after the receive loop has
        // ended or the handshake has been abandoned.
        using var _ = client;
        WsConn conn;
        Dictionary<string, string> query;
        try
        {
            var stream = client.GetStream();
            string[] lines = (await ReadRequest(stream)).Split("\r\n");
            // Skips the request line. The header name is matched without regard to case, and only
            // the first colon splits name from value.
            string? key = lines.Skip(1).Select(l => l.Split(':', 2))
                .FirstOrDefault(h => h.Length == 2 && h[0].Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))?[1].Trim();
            // A request without the key header gets no response at all, and the socket closes when
            // Serve returns.
            if (key == null) return;
            // The accept value is base64(SHA-1(key + the fixed GUID from RFC 6455)), which the
            // client checks before it treats the upgrade as done.
            string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n"));
            var ws = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true });
            conn = new WsConn(ws, (client.Client.RemoteEndPoint as IPEndPoint)?.Address);
            // The query comes from the request target, the second space-separated token. For
            // example, "GET /?client=x&token=t%201 HTTP/1.1" yields client=x and token="t 1".
            query = ParseQuery(lines[0].Split(' ').ElementAtOrDefault(1) ?? "");
        }
        catch { return; } // not a WebSocket client
        // An exception thrown by the callback is only logged. The connection still enters its
        // receive loop.
        try { _onConnect(conn, query); }
        catch (Exception e) { Log.Write("Connect error: " + e.Message); }
        await conn.ReceiveLoop();
    }

    // Request line and headers, up to the blank line
    private static async Task<string> ReadRequest(NetworkStream stream)
    {
        var sb = new StringBuilder();
        var b = new byte[1];
        // Reads one byte at a time so nothing past the blank line is consumed, because those bytes
        // belong to the WebSocket frames. The header is capped at 8192 characters, and at end of
        // stream the partial text is returned.
        while (sb.Length < 8192 && await stream.ReadAsync(b) == 1)
        {
            sb.Append((char)b[0]);
            if (sb.Length >= 4 && sb.ToString(sb.Length - 4, 4) == "\r\n\r\n") break;
        }
        return sb.ToString();
    }

    private static Dictionary<string, string> ParseQuery(string target)
    {
        var q = new Dictionary<string, string>();
        int i = target.IndexOf('?');
        if (i < 0) return q;
        // RemoveEmptyEntries skips empty pairs such as "a=1&&b=2". A repeated key keeps its last
        // value, and a key without '=' maps to an empty string.
        foreach (var pair in target[(i + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var kv = pair.Split('=', 2);
            q[WebUtility.UrlDecode(kv[0])] = WebUtility.UrlDecode(kv.Length > 1 ? kv[1] : "");
        }
        return q;
    }
}

internal sealed class WsConn
{
    private readonly WebSocket _ws;
    private readonly object _sendLock = new();
    private readonly CancellationTokenSource _cts = new();

    public IPAddress? RemoteAddress { get; }
    public Action<string>? OnText { get; set; }
    public Action? OnClosed { get; set; }

    public WsConn(WebSocket ws, IPAddress? remoteAddress)
    {
        _ws = ws;
        RemoteAddress = remoteAddress;
    }

    public void SendText(string text)
        => Send(() => _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text, true, CancellationToken.None));

    public void Close(int code, string reason)
    {
        Send(() => _ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, CancellationToken.None));
        // If the peer never answers the close frame, cancelling the token ends the pending
        // ReceiveAsync. The finally block then disposes the socket.
        _cts.CancelAfter(5000); // a peer that never answers the close is dropped
    }

    // One send at a time; a send on a dead connection is dropped
    private void Send(Func<Task> send)
    {
        // Send blocks the caller until the send task completes. Holding the lock keeps a second
        // send from starting while one is in flight.
        lock (_sendLock)
        {
            try { send().Wait(); }
            catch { }
        }
    }

    internal async Task ReceiveLoop()
    {
        var buf = new byte[8192];
        var msg = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // The close is echoed only when the peer started it. If this side sent its
                    // close first, the state is already Closed and nothing more is sent.
                    if (_ws.State == WebSocketState.CloseReceived)
                        Send(() => _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None));
                    break;
                }
                // Fragments are collected until EndOfMessage. Binary messages are collected the
                // same way and then discarded.
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                if (r.MessageType == WebSocketMessageType.Text)
                    OnText?.Invoke(Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length));
                msg.SetLength(0);
            }
        }
        catch { }
        finally
        {
            // Runs after a normal close, a receive error or cancellation alike, so OnClosed always
            // fires once the loop exits.
            _ws.Dispose();
            OnClosed?.Invoke();
        }
    }
}
