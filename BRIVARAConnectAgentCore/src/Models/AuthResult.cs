using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRIVARA.ConnectAgent.Core.Models;

/// <summary>
/// Reply of the cloud sign-in: the access token, the cashier, the open shift and the POS stations the cashier may use.
/// </summary>
public class AuthResult
{
    [JsonPropertyName("ok")] public bool Ok { get; set; }
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = string.Empty;
    [JsonPropertyName("user")] public AuthUser? User { get; set; }
    [JsonPropertyName("shift")] public ShiftInfo? Shift { get; set; }
    [JsonPropertyName("permitted_stations")] public List<PosStation> PermittedStations { get; set; } = new();
}

public class AuthUser
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
}

public class ShiftInfo
{
    [JsonPropertyName("shift_id")] public string ShiftId { get; set; } = string.Empty;
    [JsonPropertyName("shift_number")] public int ShiftNumber { get; set; }
}
