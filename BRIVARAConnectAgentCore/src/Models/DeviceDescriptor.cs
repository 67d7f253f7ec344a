using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BRIVARA.ConnectAgent.Core.Models;

/// <summary>
/// Describes one hardware device as it is registered at the cloud.
/// </summary>
public class DeviceDescriptor
{
    [JsonPropertyName("device_id")] public string DeviceId { get; set; } = string.Empty;
    [JsonPropertyName("device_type")] public string DeviceType { get; set; } = string.Empty;
    [JsonPropertyName("manufacturer")] public string Manufacturer { get; set; } = string.Empty;
    [JsonPropertyName("model")] public string Model { get; set; } = string.Empty;
    [JsonPropertyName("interface_type")] public string InterfaceType { get; set; } = string.Empty;
    [JsonPropertyName("capabilities")] public List<string> Capabilities { get; set; } = new();
    [JsonPropertyName("status")] public string Status { get; set; } = string.Empty;
    [JsonPropertyName("pos_station_id")] public string PosStationId { get; set; } = string.Empty;
}
