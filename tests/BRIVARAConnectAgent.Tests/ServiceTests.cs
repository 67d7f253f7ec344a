/*
 * These tests drive ConnectAgentService, WindowsServiceWorker and BrivaraCloudClient against a
 * FakeCloud handler. Each test gets its own temp directory for saved credentials and the offline
 * queue. Assertions read the requests the fake recorded: which path was called, with which bearer
 * token and what JSON body. Background work such as heartbeats and event forwarding is awaited by
 * polling with WaitUntil. Fixed delays appear only where a test checks that something does not
 * happen.
 */
using BRIVARA.ConnectAgent.Core.Cloud;
using BRIVARA.ConnectAgent.Core.Hardware;
using BRIVARA.ConnectAgent.Core.Security;
using BRIVARA.ConnectAgent.Core.Service;
using BRIVARA.ConnectAgent.ServiceHost;
using Microsoft.Extensions.Logging.Abstractions;
using static BRIVARA.ConnectAgent.Tests.TestSupport;

namespace BRIVARA.ConnectAgent.Tests;

public class ServiceTests
{
    /// <summary>
    /// Builds the service over a fresh CredentialStore on dir and an HttpClient wrapping the fake.
    /// The offline queue defaults to one on the same directory, so pass a queue only when the test
    /// must inspect it.
    /// </summary>
    private static ConnectAgentService NewService(FakeCloud cloud, string dir, HardwareDiscoveryManager? hardware = null, OfflineQueueManager? queue = null) =>
        new(new CredentialStore(dir), new HttpClient(cloud), hardware, offlineQueue: queue ?? new OfflineQueueManager(dir));

    [Fact]
    public async Task SignIn_ThenConnect_StartsSessionWithToken_ForwardsScans_AndSavesCredentials()
    {
        var cloud = new FakeCloud();
        var hardware = new HardwareDiscoveryManager();
        using var service = NewService(cloud, TempDir(), hardware);

        var auth = await service.LoginAsync(LocalServer + "/", "anna", "secret");
        Assert.Equal("POS-01", auth.PermittedStations.Single().Id);
        // The shift id comes from the login answer, which is "SHIFT-7" in FakeCloud, and the
        // start-session body must carry it.
        Assert.True(await service.StartPosSessionAsync("POS-01", auth.Shift!.ShiftId));

        var start = cloud.Last("/session/start");
        Assert.Equal("TOKEN-1", start.Bearer);
        Assert.Contains("\"shift_id\":\"SHIFT-7\"", start.Body);
        var register = cloud.Last("/devices/register");
        // The first session started against a fresh FakeCloud is answered as "PSS-1", so device
        // registration must name that id.
        Assert.Contains("\"pos_session_id\":\"PSS-1\"", register.Body);
        Assert.Contains("\"device_type\":\"cash_drawer\"", register.Body);
        await WaitUntil(() => cloud.Saw("/heartbeat"));

        // The leading space and trailing carriage return check that the scanned text is trimmed
        // before it is forwarded.
        hardware.ActiveAdapters.OfType<HidBarcodeAdapter>().Single().ProcessScannedBarcode(" 4006381333931\r");
        await WaitUntil(() => cloud.Saw("/events"));
        Assert.Contains("\"event_type\":\"barcode.scan\"", cloud.Last("/events").Body);
        Assert.Contains("\"barcode\":\"4006381333931\"", cloud.Last("/events").Body);

        var saved = service.CredentialStore.LoadCredentials();
        // The saved server URL must lack the trailing slash that was passed to LoginAsync.
        Assert.Equal((LocalServer, "TOKEN-1", "POS-01"), (saved.ServerUrl, saved.SavedToken, saved.LastPosStationId));
    }

    [Fact]
    public async Task Events_QueuedWhileCloudIsDown_AreSentByALaterHeartbeat()
    {
        var dir = TempDir();
        new CredentialStore(dir).SaveCredentials(LocalServer, "SAVED", "POS-01");
        // While Down is set, any path containing "/events" throws, so the scan can only end up in
        // the offline queue. Session start still succeeds.
        var cloud = new FakeCloud { Down = "/events" };
        var hardware = new HardwareDiscoveryManager();
        var queue = new OfflineQueueManager(dir);
        using var service = NewService(cloud, dir, hardware, queue);

        // There is no login here, so the session starts with the token read from the credential
        // store, which the batch bearer check confirms.
        Assert.True(await service.StartPosSessionAsync("POS-01"));
        hardware.ActiveAdapters.OfType<HidBarcodeAdapter>().Single().ProcessScannedBarcode("4006381333931");
        await WaitUntil(() => queue.PendingCount == 1);

        cloud.Down = null;
        // With the batch held for 500 ms, the second session start can overlap a flush still in
        // flight. The test still expects exactly one batch request.
        cloud.Slow = "/events/batch";
        Assert.True(await service.StartPosSessionAsync("POS-01"));
        Assert.True(await service.StartPosSessionAsync("POS-01"));
        await WaitUntil(() => queue.PendingCount == 0);
        var batch = Assert.Single(cloud.Requests, r => r.Path.EndsWith("/events/batch"));
        Assert.Equal("SAVED", batch.Bearer);
        Assert.Contains("\"barcode\":\"4006381333931\"", batch.Body);
        // Three sessions were started in this test, so the last registration names "PSS-3".
        Assert.Contains("\"pos_session_id\":\"PSS-3\"", cloud.Last("/devices/register").Body);
    }

    [Fact]
    public async Task Worker_ResumesOnlyWithAllThreeSaved_AndGoesOnAfterAFailedResume()
    {
        var cloud = new FakeCloud();
        var dir = TempDir();
        new CredentialStore(dir).SaveCredentials(LocalServer, "SAVED", "POS-01");
        // With server, token and station all saved, the worker resumes the session on start
        // without a login.
        using (var worker = new WindowsServiceWorker(NewService(cloud, dir), NullLogger<WindowsServiceWorker>.Instance))
        {
            await worker.StartAsync(default);
            await WaitUntil(() => cloud.Saw("/heartbeat"));
            Assert.Equal("SAVED", cloud.Last("/session/start").Bearer);
            Assert.True(cloud.Saw("/devices/register"));
            await worker.StopAsync(default);
        }

        var idleCloud = new FakeCloud();
        var idleDir = TempDir();
        // Here the token is saved empty. The worker must then send no request at all, and the
        // fixed 300 ms delay gives it time to try.
        new CredentialStore(idleDir).SaveCredentials(LocalServer, "", "POS-01");
        using (var idle = new WindowsServiceWorker(NewService(idleCloud, idleDir), NullLogger<WindowsServiceWorker>.Instance))
        {
            await idle.StartAsync(default);
            await Task.Delay(300);
            Assert.Empty(idleCloud.Requests);
            await idle.StopAsync(default);
        }

        // This reuses the fully saved dir, but session start throws. The worker's execute task
        // must still be running afterwards.
        var downCloud = new FakeCloud { Down = "/session/start" };
        using var failing = new WindowsServiceWorker(NewService(downCloud, dir), NullLogger<WindowsServiceWorker>.Instance);
        await failing.StartAsync(default);
        await WaitUntil(() => downCloud.Saw("/session/start"));
        await Task.Delay(300);
        Assert.False(failing.ExecuteTask!.IsCompleted);
        await failing.StopAsync(default);
    }

    [Fact]
    public async Task CloudClient_Refusals_EmptyBatch_AndLogoutClearingTheToken()
    {
        var cloud = new FakeCloud { Refuse = "/login" };
        var client = new BrivaraCloudClient(new HttpClient(cloud));
        Assert.False((await client.LoginAsync(LocalServer, "anna", "wrong")).Ok);

        cloud.Refuse = "/session/start";
        client.SetToken("T");
        Assert.Null(await client.StartSessionAsync("C1", "POS-09"));

        // An empty batch counts as success and sends no request.
        Assert.True(await client.SendBatchEventsAsync(new()));
        Assert.False(cloud.Saw("/events/batch"));

        Assert.True(await client.LogoutAsync("PSS-1"));
        Assert.True(await client.SendHeartbeatAsync("PSS-1"));
        Assert.Equal("T", cloud.Last("/logout").Bearer);
        // Logout still carries "T", but the later heartbeat carries no bearer, so logout must
        // clear the token.
        Assert.Null(cloud.Last("/heartbeat").Bearer);
    }
}
