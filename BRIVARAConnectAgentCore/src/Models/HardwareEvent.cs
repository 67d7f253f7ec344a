using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRIVARA.ConnectAgent.Core.Models;

/// <summary>
/// One physical hardware event (scan, tag read, print job) stamped with its POS session context.
/// </summary>
public class HardwareEvent
{
    [JsonPropertyName("event_id")] public string EventId { get; set; } = string.Empty;
    [JsonPropertyName("event_type")] public string EventType { get; set; } = string.Empty;
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("pos_session_id")] public string PosSessionId { get; set; } = string.Empty;
    [JsonPropertyName("pos_station_id")] public string PosStationId { get; set; } = string.Empty;
    [JsonPropertyName("tenant_id")] public string TenantId { get; set; } = string.Empty;
    [JsonPropertyName("user_id")] public string UserId { get; set; } = string.Empty;
    [JsonPropertyName("shift_id")] public string ShiftId { get; set; } = string.Empty;
    [JsonPropertyName("connector_id")] public string ConnectorId { get; set; } = string.Empty;
    [JsonPropertyName("timestamp")] public DateTime Timestamp { get; set; }
    [JsonPropertyName("payload")] public Dictionary<string, object?> Payload { get; set; } = new();

    public static HardwareEvent Create(PosSession session, string deviceId, string eventType, Dictionary<string, object?> payload)
    {
        return new HardwareEvent
        {
            EventId = Guid.NewGuid().ToString("N"),
            EventType = eventType,
            DeviceId = deviceId,
            PosSessionId = session.PosSessionId,
            PosStationId = session.PosStationId,
            TenantId = session.TenantId,
            UserId = session.UserId,
            ShiftId = session.ShiftId,
            ConnectorId = session.ConnectorId,
            Timestamp = DateTime.UtcNow,
            Payload = payload
        };
    }
}
