using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using BRIVARA.ConnectAgent.Core.Cloud;
using BRIVARA.ConnectAgent.Core.Models;
using static BRIVARA.ConnectAgent.Tests.TestSupport;

namespace BRIVARA.ConnectAgent.Tests;

public class CloudTests
{
    /// <summary>
    /// Every scan is a barcode.scan event from SCANNER-1 in the default session PSS-1, and the
    /// barcode is the only payload field the asserts read.
    /// </summary>
    private static HardwareEvent Scan(string barcode) =>
        HardwareEvent.Create(Session(), "SCANNER-1", "barcode.scan", new() { ["barcode"] = barcode });

    [Fact]
    public void OfflineQueue_PersistsReloadsAcknowledgesAndClears()
    {
        var dir = TempDir();
        var first = Scan("111");
        var queue = new OfflineQueueManager(dir);
        queue.Enqueue(first);
        queue.Enqueue(Scan("222"));

        // A second manager on the same directory has to see both events, so Enqueue must have
        // written them to disk before it returns.
        var reloaded = new OfflineQueueManager(dir);
        Assert.Equal(2, reloaded.PendingCount);
        var peeked = reloaded.PeekBatch(1).Single();
        Assert.Equal((first.EventId, first.EventType, first.PosSessionId, first.TenantId, first.Timestamp),
            (peeked.EventId, peeked.EventType, peeked.PosSessionId, peeked.TenantId, peeked.Timestamp));
        Assert.Equal("111", peeked.Payload["barcode"]!.ToString());

        // Acknowledging one batch item removes the oldest event, and the fresh manager shows that
        // the removal was also saved.
        reloaded.AcknowledgeBatch(1);
        Assert.Equal("222", new OfflineQueueManager(dir).PeekBatch().Single().Payload["barcode"]!.ToString());
        reloaded.Clear();
        Assert.Equal(0, new OfflineQueueManager(dir).PendingCount);
    }

    [Fact]
    public void OfflineQueue_DropsTheOldestAtItsCap_AndDiscardsACorruptFile()
    {
        // With a cap of 2, the third enqueue drops "111", the oldest event, and keeps the newest.
        var queue = new OfflineQueueManager(TempDir(), maxQueueSize: 2);
        queue.Enqueue(Scan("111"));
        queue.Enqueue(Scan("222"));
        queue.Enqueue(Scan("333"));
        Assert.Equal(new object?[] { "222", "333" }, queue.PeekBatch().Select(e => e.Payload["barcode"]));

        var dir = TempDir();
        // A file that cannot be parsed loads as an empty queue and is deleted, so the next start
        // does not trip over it again.
        File.WriteAllText(Path.Combine(dir, "offline_events.json"), "[{ not json");
        Assert.Equal(0, new OfflineQueueManager(dir).PendingCount);
        Assert.False(File.Exists(Path.Combine(dir, "offline_events.json")));
    }

    [Fact]
    public async Task WebSocket_RaisesCommands_SendsEvents_ReconnectsAndStops()
    {
        // Port 0 lets the OS choose a free port. The probe is stopped so that HttpListener can
        // bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        using var client = new BrivaraWebSocketClient();
        var commands = new ConcurrentQueue<string>();
        client.CommandReceived += (_, c) => commands.Enqueue(c.GetProperty("command").GetString()!);
        await client.StartAsync($"http://127.0.0.1:{port}/", "PSS-1");

        var context = await listener.GetContextAsync();
        Assert.Equal("/api/connector/pos/ws/PSS-1", context.Request.Url!.AbsolutePath);
        var dropped = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // The server closes the first connection at once, so the next GetContextAsync only returns
        // if the client reconnects on its own.
        await dropped.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "restart", default);

        var server = (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket;
        await server.SendAsync(Encoding.UTF8.GetBytes("""{"command":"open_drawer"}"""), WebSocketMessageType.Text, true, default);
        await WaitUntil(() => commands.Contains("open_drawer") && client.IsConnected);
        // One command is split over two frames and runs past 9000 bytes, so the client has to join
        // fragments before it parses.
        await server.SendAsync(Encoding.UTF8.GetBytes("""{"command":"print_"""), WebSocketMessageType.Text, false, default);
        await server.SendAsync(Encoding.UTF8.GetBytes($$"""receipt","text":"{{new string('x', 9000)}}"}"""), WebSocketMessageType.Text, true, default);
        await WaitUntil(() => commands.Contains("print_receipt"));

        await client.SendEventAsync(Scan("111"));
        // One receive is taken as the whole message, which holds only while the event stays under
        // 8192 bytes.
        var buffer = new byte[8192];
        var received = await server.ReceiveAsync(buffer, default);
        var message = JsonDocument.Parse(Encoding.UTF8.GetString(buffer, 0, received.Count)).RootElement;
        Assert.Equal("hardware_event", message.GetProperty("type").GetString());
        // The HardwareEvent is wrapped: the outer payload is the event, and the event's own
        // payload holds the barcode.
        Assert.Equal("111", message.GetProperty("payload").GetProperty("payload").GetProperty("barcode").GetString());

        client.Stop();
        Assert.False(client.IsConnected);
    }
}
