/*
 * Keeps one WebSocket open to the session's command channel on a background loop and reconnects
 * after each drop with a growing delay. Every text message that parses as JSON is raised through
 * CommandReceived. StartAsync derives the ws or wss URL from the REST base URL and launches the
 * loop without awaiting it. Stop cancels that loop and closes the socket, and both Dispose and
 * every StartAsync call it first. Outgoing hardware events are sent only while connected.
 */
using System;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Cloud;

/// <summary>
/// WebSocket client with exponential backoff reconnect.
/// </summary>
public class BrivaraWebSocketClient : IDisposable
{
    private ClientWebSocket? _webSocket;
    private CancellationTokenSource? _cts;
    private string _wsUrl = string.Empty;
    private bool _isConnected;

    /// <summary>
    /// The loop's flag and an Open socket state must both hold, so a socket that has left Open
    /// reads as disconnected even before the loop clears the flag.
    /// </summary>
    public bool IsConnected => _isConnected && _webSocket?.State == WebSocketState.Open;

    public event EventHandler<bool>? ConnectionStateChanged;
    public event EventHandler<JsonElement>? CommandReceived;

    private readonly object _lock = new();

    public Task StartAsync(string baseUrl, string posSessionId, CancellationToken cancellationToken = default)
    {
        // Stopping first tears down any earlier loop and socket, so a second StartAsync call does
        // not leave two loops running.
        Stop();

        var protocol = baseUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? "wss://" : "ws://";
        var host = baseUrl.Replace("https://", "").Replace("http://", "").TrimEnd('/');
        _wsUrl = $"{protocol}{host}/api/connector/pos/ws/{posSessionId}";

        _cts = new CancellationTokenSource();
        // The returned task completes before any connection exists, so callers learn of the
        // connection through ConnectionStateChanged.
        _ = ReceiveLoopAsync(_cts.Token);
        return Task.CompletedTask;
    }

    private async Task ReceiveLoopAsync(CancellationToken token)
    {
        // The wait after a drop or failed connect runs 2, 4, 8, 16, 30, 30... seconds, because the
        // value doubles after each wait and is capped at 30; each successful connect resets it to
        // 2.
        int backoffSeconds = 2;
        const int maxBackoffSeconds = 30;

        while (!token.IsCancellationRequested)
        {
            try
            {
                // A fresh ClientWebSocket is made for each attempt because a ClientWebSocket
                // instance can connect only once.
                _webSocket = new ClientWebSocket();
                await _webSocket.ConnectAsync(new Uri(_wsUrl), token);
                _isConnected = true;
                ConnectionStateChanged?.Invoke(this, true);
                backoffSeconds = 2; // reset backoff

                var buffer = new byte[8192];
                while (_webSocket.State == WebSocketState.Open && !token.IsCancellationRequested)
                {
                    var result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    if (result.MessageType == WebSocketMessageType.Text)
                    {
                        // A command may be larger than the buffer or come in several frames: read up to its end
                        using var message = new MemoryStream();
                        message.Write(buffer, 0, result.Count);
                        while (!result.EndOfMessage)
                        {
                            result = await _webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), token);
                            message.Write(buffer, 0, result.Count);
                        }
                        // Decoding after reassembly keeps multibyte UTF-8 characters split across
                        // frames intact.
                        var json = Encoding.UTF8.GetString(message.ToArray());
                        try
                        {
                            // Unparseable JSON is dropped, and an exception thrown by a
                            // CommandReceived handler is swallowed by the same catch.
                            var doc = JsonDocument.Parse(json);
                            CommandReceived?.Invoke(this, doc.RootElement);
                        }
                        catch { }
                    }
                }
            }
            catch (Exception)
            {
                // Disconnected
            }
            finally
            {
                // This runs after every attempt, so false is raised even when the connect failed
                // and true was never raised.
                _isConnected = false;
                ConnectionStateChanged?.Invoke(this, false);
            }

            if (!token.IsCancellationRequested)
            {
                try
                {
                    // Cancellation during the wait ends the loop instead of reconnecting.
                    await Task.Delay(TimeSpan.FromSeconds(backoffSeconds), token);
                    backoffSeconds = Math.Min(backoffSeconds * 2, maxBackoffSeconds);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }
    }

    public async Task SendEventAsync(HardwareEvent evt, CancellationToken token = default)
    {
        // When not connected the event is dropped and the method returns normally, so callers
        // cannot tell a skipped send from a sent one.
        if (!IsConnected || _webSocket == null) return;

        try
        {
            var msg = new
            {
                type = "hardware_event",
                payload = evt
            };
            // The envelope is {"type":"hardware_event","payload":...}, sent as one complete text
            // message.
            var json = JsonSerializer.Serialize(msg);
            var bytes = Encoding.UTF8.GetBytes(json);
            await _webSocket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, token);
        }
        catch (Exception)
        {
            // Ignore send failure
        }
    }

    public void Stop()
    {
        // Cancelling first aborts the loop's pending receive or delay so it does not reconnect.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;

        if (_webSocket != null)
        {
            try
            {
                if (_webSocket.State == WebSocketState.Open)
                {
                    // Blocks until the close handshake finishes; errors from closing or disposing
                    // are swallowed and the reference is cleared either way.
                    _webSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", CancellationToken.None)
                        .GetAwaiter().GetResult();
                }
                _webSocket.Dispose();
            }
            catch { }
            _webSocket = null;
        }
        _isConnected = false;
        // This event fires even if already disconnected, so listeners can see repeated false
        // notifications, including one from each StartAsync.
        ConnectionStateChanged?.Invoke(this, false);
    }

    public void Dispose()
    {
        Stop();
    }
}
