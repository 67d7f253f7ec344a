using System;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Interface SDK for hardware POS devices (Printer, Scanner, and Scale).
/// </summary>
public interface IDeviceAdapter : IDisposable
{
    DeviceDescriptor Descriptor { get; }
    bool IsListening { get; }

    event EventHandler<HardwareEvent> EventReceived;

    /// <summary>
    /// Expected to be called before StartListeningAsync; the result reports whether the device is
    /// usable.
    /// </summary>
    Task<bool> InitializeAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The session supplies the context that emitted events are tied to.
    /// </summary>
    Task<bool> StartListeningAsync(PosSession session, CancellationToken cancellationToken = default);
    Task<bool> StopListeningAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update session context (station, user, site/tenant metadata).
    /// </summary>
    void UpdateSessionContext(PosSession newSession);
}
