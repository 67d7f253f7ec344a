/*
 * Calls the connector's REST endpoints under BaseUrl through one HttpClient. LoginAsync fixes
 * BaseUrl and stores the returned access token in the TokenManager. Each later call builds a POST
 * request and attaches a Bearer header when the token manager reports a valid token.
 * StartSessionAsync turns the JSON reply into a PosSession, the bool-returning calls report
 * success from the HTTP status alone, and LogoutAsync clears the stored token after its request.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;
using BRIVARA.ConnectAgent.Core.Security;

namespace BRIVARA.ConnectAgent.Core.Cloud;

/// <summary>
/// HTTPS-first cloud client for general REST operations.
/// </summary>
public class BrivaraCloudClient
{
    private readonly HttpClient _httpClient;
    private readonly TokenManager _tokenManager;
    
    /// <summary>
    /// Default base address, used until BaseUrl is assigned or LoginAsync replaces it.
    /// </summary>
    private string _baseUrl = "https://pos-cloud.example";

    public string BaseUrl
    {
        get => _baseUrl;
        set => _baseUrl = value.TrimEnd('/');
    }

    public BrivaraCloudClient(HttpClient? httpClient = null, TokenManager? tokenManager = null)
    {
        // Only a client created here gets the 15-second timeout; an injected client keeps its own
        // settings.
        _httpClient = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        _tokenManager = tokenManager ?? new TokenManager();
    }

    /// <summary>
    /// The token set here is what ApplyAuthHeader attaches to every later request, until
    /// LogoutAsync clears it.
    /// </summary>
    public void SetToken(string token)
    {
        _tokenManager.AccessToken = token;
    }

    private void ApplyAuthHeader(HttpRequestMessage request)
    {
        // Without a valid token the request is still sent, just with no Authorization header.
        if (_tokenManager.HasValidToken)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _tokenManager.AccessToken);
        }
    }

    public async Task<AuthResult> LoginAsync(string serverUrl, string username, string password, CancellationToken cancellationToken = default)
    {
        // Login repoints BaseUrl, so every later call goes to the server the user logged into.
        BaseUrl = serverUrl;
        var url = $"{BaseUrl}/api/connector/pos/login";
        var body = new { username, password };
        
        var response = await _httpClient.PostAsJsonAsync(url, body, cancellationToken);
        // A non-success status returns a failed result and leaves any previously stored token in
        // place.
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            return new AuthResult { Ok = false };
        }

        var authResult = await response.Content.ReadFromJsonAsync<AuthResult>(cancellationToken);
        // The token is stored only when the reply says ok and carries a non-blank token; a body
        // that deserializes to null falls through to the failed result below.
        if (authResult != null && authResult.Ok && !string.IsNullOrWhiteSpace(authResult.AccessToken))
        {
            SetToken(authResult.AccessToken);
        }

        return authResult ?? new AuthResult { Ok = false };
    }

    public async Task<PosSession?> StartSessionAsync(string connectorId, string posStationId, string? shiftId = null, CancellationToken cancellationToken = default)
    {
        var url = $"{BaseUrl}/api/connector/pos/session/start";
        // Keys are snake_case to match the server's JSON, and shift_id is sent only when a
        // non-blank shift is given.
        var body = new Dictionary<string, string>
        {
            ["connector_id"] = connectorId,
            ["pos_station_id"] = posStationId
        };
        if (!string.IsNullOrWhiteSpace(shiftId))
        {
            body["shift_id"] = shiftId;
        }

        var requestMsg = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        ApplyAuthHeader(requestMsg);

        var response = await _httpClient.SendAsync(requestMsg, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var root = await response.Content.ReadFromJsonAsync<JsonElement>(cancellationToken);
        // The session is built only when an "ok" property is true; each of the six fields read
        // below must be present, since GetProperty throws when one is missing.
        if (root.TryGetProperty("ok", out var okNode) && okNode.GetBoolean())
        {
            // JSON nulls fall back to the station and connector ids that were sent, or to empty
            // strings for the other ids; StartedAt comes from the local clock, not the server.
            return new PosSession
            {
                PosSessionId = root.GetProperty("pos_session_id").GetString() ?? "",
                TenantId = root.GetProperty("tenant_id").GetString() ?? "",
                UserId = root.GetProperty("user_id").GetString() ?? "",
                PosStationId = root.GetProperty("pos_station_id").GetString() ?? posStationId,
                ShiftId = root.GetProperty("shift_id").GetString() ?? "",
                ConnectorId = root.GetProperty("connector_id").GetString() ?? connectorId,
                StartedAt = DateTime.UtcNow,
                IsActive = true
            };
        }

        return null;
    }

    public async Task<bool> RegisterDevicesAsync(string posSessionId, List<DeviceDescriptor> devices, CancellationToken cancellationToken = default)
    {
        var url = $"{BaseUrl}/api/connector/pos/devices/register";
        var body = new { pos_session_id = posSessionId, devices = devices };

        var requestMsg = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        ApplyAuthHeader(requestMsg);

        var response = await _httpClient.SendAsync(requestMsg, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> SendHardwareEventAsync(HardwareEvent evt, CancellationToken cancellationToken = default)
    {
        var url = $"{BaseUrl}/api/connector/pos/events";
        var requestMsg = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(evt)
        };
        ApplyAuthHeader(requestMsg);

        var response = await _httpClient.SendAsync(requestMsg, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> SendBatchEventsAsync(List<HardwareEvent> events, CancellationToken cancellationToken = default)
    {
        // An empty batch counts as success without any request, so draining an empty queue makes
        // no network call.
        if (events.Count == 0) return true;
        var url = $"{BaseUrl}/api/connector/pos/events/batch";
        var body = new { events = events };
        var requestMsg = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        ApplyAuthHeader(requestMsg);

        var response = await _httpClient.SendAsync(requestMsg, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> SendHeartbeatAsync(string posSessionId, CancellationToken cancellationToken = default)
    {
        var url = $"{BaseUrl}/api/connector/pos/heartbeat";
        var body = new { pos_session_id = posSessionId };
        var requestMsg = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        ApplyAuthHeader(requestMsg);

        var response = await _httpClient.SendAsync(requestMsg, cancellationToken);
        return response.IsSuccessStatusCode;
    }

    public async Task<bool> LogoutAsync(string posSessionId, CancellationToken cancellationToken = default)
    {
        var url = $"{BaseUrl}/api/connector/pos/logout";
        var body = new { pos_session_id = posSessionId };
        var requestMsg = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = JsonContent.Create(body)
        };
        ApplyAuthHeader(requestMsg);

        var response = await _httpClient.SendAsync(requestMsg, cancellationToken);
        // ClearToken is called whether or not the server accepted the logout, so later requests
        // carry no Bearer header until the next login.
        _tokenManager.ClearToken();
        return response.IsSuccessStatusCode;
    }
}
