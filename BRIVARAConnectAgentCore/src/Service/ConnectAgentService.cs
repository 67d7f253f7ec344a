using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Cloud;
using BRIVARA.ConnectAgent.Core.Hardware;
using BRIVARA.ConnectAgent.Core.Models;
using BRIVARA.ConnectAgent.Core.Security;

namespace BRIVARA.ConnectAgent.Core.Service;

/// <summary>
/// Binds this station's hardware to a POS session: starts the session at the cloud, forwards every hardware event
/// over the WebSocket or REST, holds them in the offline queue while the cloud can't be reached, and beats the heart.
/// </summary>
public class ConnectAgentService : IDisposable
{
    private static readonly TimeSpan HeartbeatInterval = TimeSpan.FromSeconds(30);

    private readonly TokenManager _tokenManager = new();
    private readonly BrivaraCloudClient _cloudClient;
    private readonly HardwareDiscoveryManager _hardwareManager;
    private readonly BrivaraWebSocketClient _webSocketClient;
    private readonly OfflineQueueManager _offlineQueue;
    private PosSession? _session;
    private Timer? _heartbeatTimer;
    private int _flushing;

    public string ConnectorId { get; } = $"CONNECTOR-{Environment.MachineName.ToUpperInvariant()}";
    public CredentialStore CredentialStore { get; }

    public ConnectAgentService(CredentialStore? credentialStore = null, HttpClient? httpClient = null, HardwareDiscoveryManager? hardwareManager = null,
        BrivaraWebSocketClient? webSocketClient = null, OfflineQueueManager? offlineQueue = null)
    {
        CredentialStore = credentialStore ?? new CredentialStore();
        _cloudClient = new BrivaraCloudClient(httpClient, _tokenManager);
        _hardwareManager = hardwareManager ?? new HardwareDiscoveryManager();
        _webSocketClient = webSocketClient ?? new BrivaraWebSocketClient();
        _offlineQueue = offlineQueue ?? new OfflineQueueManager();

        var saved = CredentialStore.LoadCredentials();
        if (!string.IsNullOrWhiteSpace(saved.ServerUrl)) _cloudClient.BaseUrl = saved.ServerUrl;
        if (!string.IsNullOrWhiteSpace(saved.SavedToken)) _cloudClient.SetToken(saved.SavedToken);

        _hardwareManager.HardwareEventOccurred += OnHardwareEvent;
    }

    public Task<AuthResult> LoginAsync(string serverUrl, string username, string password, CancellationToken cancellationToken = default)
    {
        return _cloudClient.LoginAsync(serverUrl, username, password, cancellationToken);
    }

    public async Task<bool> StartPosSessionAsync(string posStationId, string? shiftId = null, CancellationToken cancellationToken = default)
    {
        var session = await _cloudClient.StartSessionAsync(ConnectorId, posStationId, shiftId, cancellationToken);
        if (session == null) return false;
        _session = session;

        if (_hardwareManager.ActiveAdapters.Count == 0)
        {
            await _hardwareManager.DiscoverAndInitializeAsync(session, cancellationToken);
        }
        else
        {
            _hardwareManager.UpdateActiveSession(session);
        }

        await _cloudClient.RegisterDevicesAsync(session.PosSessionId, _hardwareManager.GetDiscoveredDeviceDescriptors(), cancellationToken);
        await _webSocketClient.StartAsync(_cloudClient.BaseUrl, session.PosSessionId, cancellationToken);
        CredentialStore.SaveCredentials(_cloudClient.BaseUrl, _tokenManager.AccessToken, posStationId);

        _heartbeatTimer?.Dispose();
        _heartbeatTimer = new Timer(_ => _ = HeartbeatAsync(), null, TimeSpan.Zero, HeartbeatInterval);
        return true;
    }

    private async void OnHardwareEvent(object? sender, HardwareEvent evt)
    {
        try
        {
            if (_webSocketClient.IsConnected)
            {
                await _webSocketClient.SendEventAsync(evt);
                return;
            }
            if (await _cloudClient.SendHardwareEventAsync(evt)) return;
        }
        catch (Exception)
        {
            // Cloud unreachable: keep the event offline
        }
        _offlineQueue.Enqueue(evt);
    }

    private async Task HeartbeatAsync()
    {
        var session = _session;
        if (session == null) return;

        try
        {
            // One flush at a time: an overlapping one would send the same batch again and acknowledge it twice
            if (!await _cloudClient.SendHeartbeatAsync(session.PosSessionId) || Interlocked.Exchange(ref _flushing, 1) == 1) return;

            // The cloud is back: flush what was held offline
            try
            {
                List<HardwareEvent> batch;
                while ((batch = _offlineQueue.PeekBatch()).Count > 0 && await _cloudClient.SendBatchEventsAsync(batch))
                {
                    _offlineQueue.AcknowledgeBatch(batch.Count);
                }
            }
            finally
            {
                Volatile.Write(ref _flushing, 0);
            }
        }
        catch (Exception)
        {
            // Next heartbeat tries again
        }
    }

    public void Dispose()
    {
        _heartbeatTimer?.Dispose();
        _heartbeatTimer = null;
        _webSocketClient.Dispose();
        _hardwareManager.StopAll();
        _hardwareManager.Dispose();
    }
}
