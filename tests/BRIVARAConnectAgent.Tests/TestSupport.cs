/*
 * FakeCloud stands in for the BRIVARA cloud at the HTTP handler level. It records each request's
 * path, bearer token and body before choosing an answer. It answers login and session start with
 * fixed JSON and everything else with ok true. Switches let a test refuse, fail or delay any path
 * containing a given text. TestSupport adds the shared server URL, fresh temp directories and a
 * polling wait.
 */
using System.Collections.Concurrent;
using System.Net;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Tests;

/// <summary>
/// The BRIVARA cloud faked at the HttpMessageHandler that BrivaraCloudClient takes: records every call and answers as the cloud does.
/// </summary>
public class FakeCloud : HttpMessageHandler
{
    /// <summary>
    /// This is counted atomically once per successful session start, so ids run PSS-1, PSS-2 and
    /// onward for each FakeCloud instance. Refused or failing starts skip the count.
    /// </summary>
    private int _sessions;

    public ConcurrentQueue<(string Path, string? Bearer, string Body)> Requests { get; } = new();
    /// <summary>
    /// Refuse, Down and Slow each match by substring of the path. Slow is applied first, then Down
    /// throws, then Refuse returns 401.
    /// </summary>
    public string? Refuse { get; set; }
    public string? Down { get; set; }
    public string? Slow { get; set; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var path = request.RequestUri!.AbsolutePath;
        // The request is recorded before any delay, failure or refusal, so Saw and Last also see
        // calls that failed.
        Requests.Enqueue((path, request.Headers.Authorization?.Parameter, await request.Content!.ReadAsStringAsync(cancellationToken)));
        if (Slow != null && path.Contains(Slow)) await Task.Delay(500, cancellationToken);
        if (Down != null && path.Contains(Down)) throw new HttpRequestException("cloud unreachable");
        if (Refuse != null && path.Contains(Refuse)) return new HttpResponseMessage(HttpStatusCode.Unauthorized) { Content = new StringContent("""{"ok":false}""") };

        // Paths are matched by suffix here, unlike the substring switches above.
        var json = path.EndsWith("/login")
            ? """{"ok":true,"access_token":"TOKEN-1","user":{"name":"Anna"},"shift":{"shift_id":"SHIFT-7","shift_number":7},"permitted_stations":[{"id":"POS-01","name":"Front Counter"}]}"""
            : path.EndsWith("/session/start")
                ? $$"""{"ok":true,"pos_session_id":"PSS-{{Interlocked.Increment(ref _sessions)}}","tenant_id":"T1","user_id":"anna","pos_station_id":"POS-01","shift_id":"SHIFT-7","connector_id":"C1"}"""
                : """{"ok":true}""";
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) };
    }

    public bool Saw(string pathEnd) => Requests.Any(r => r.Path.EndsWith(pathEnd));

    public (string Path, string? Bearer, string Body) Last(string pathEnd) => Requests.Last(r => r.Path.EndsWith(pathEnd));
}

public static class TestSupport
{
    public const string LocalServer = "http://localhost:9";

    /// <summary>
    /// Each call creates a new, uniquely named directory under the system temp folder. The
    /// directory is not deleted afterwards.
    /// </summary>
    public static string TempDir() => Directory.CreateTempSubdirectory("brivara-").FullName;

    public static PosSession Session(string id = "PSS-1") => new() { PosSessionId = id, PosStationId = "POS-01", TenantId = "T1" };

    public static async Task WaitUntil(Func<bool> condition)
    {
        // This polls every 100 ms for up to 100 tries, about ten seconds. The final assert turns a
        // timeout into a test failure.
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }
}
