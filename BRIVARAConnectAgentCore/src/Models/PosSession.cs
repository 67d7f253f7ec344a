using System;

namespace BRIVARA.ConnectAgent.Core.Models;

/// <summary>
/// An active POS session at the cloud: the context stamped on every hardware event.
/// </summary>
public class PosSession
{
    public string PosSessionId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string PosStationId { get; set; } = string.Empty;
    public string ShiftId { get; set; } = string.Empty;
    public string ConnectorId { get; set; } = string.Empty;
    public DateTime StartedAt { get; set; }
    public bool IsActive { get; set; }
}
