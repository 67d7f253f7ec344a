/*
 * Represents a network RFID reader whose tag reads are supplied through SimulateTagRead. No socket
 * is opened in this class; the address and port only shape the descriptor. Each read passes
 * through an EpcDeduplicator with a fixed 800 ms window, and only the reads it accepts become
 * "rfid.read" HardwareEvents for the current session. Start and stop toggle listening and the
 * descriptor status under _lock. A CancellationTokenSource is created on start and cancelled on
 * stop or Dispose.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Adapter for Network TCP/IP UHF RFID Readers (Fixed stations or desktop readers).
/// Processes RFID tag reads with deduplication.
/// </summary>
public class TcpRfidAdapter : IDeviceAdapter
{
    private readonly string _ipAddress;
    private readonly int _port;
    private readonly EpcDeduplicator _deduplicator;
    private PosSession? _currentSession;
    private bool _isListening;
    private CancellationTokenSource? _cts;
    private readonly object _lock = new();

    public DeviceDescriptor Descriptor { get; }
    public bool IsListening => _isListening;

    public event EventHandler<HardwareEvent>? EventReceived;

    public TcpRfidAdapter(string ipAddress, int port = 9090, DeviceDescriptor? descriptor = null)
    {
        _ipAddress = ipAddress;
        _port = port;
        _deduplicator = new EpcDeduplicator(TimeSpan.FromMilliseconds(800));

        Descriptor = descriptor ?? new DeviceDescriptor
        {
            DeviceId = $"RFID-TCP-{ipAddress.Replace(".", "-")}",
            DeviceType = "uhf_rfid_reader",
            Manufacturer = "Network UHF RFID Reader",
            Model = $"TCP/IP RFID Station ({ipAddress}:{port})",
            InterfaceType = "TCP-IP",
            Capabilities = new List<string> { "TCP-Stream", "ISO18000-6C", "EPC-Gen2" },
            Status = "connected"
        };
    }

    public Task<bool> InitializeAsync(CancellationToken cancellationToken = default)
    {
        return Task.FromResult(true);
    }

    public Task<bool> StartListeningAsync(PosSession session, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _currentSession = session;
            _isListening = true;
            Descriptor.Status = "connected";
            Descriptor.PosStationId = session.PosStationId;
            _cts = new CancellationTokenSource();
        }
        return Task.FromResult(true);
    }

    public Task<bool> StopListeningAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _isListening = false;
            Descriptor.Status = "idle";
            _cts?.Cancel();
        }
        return Task.FromResult(true);
    }

    public void UpdateSessionContext(PosSession newSession)
    {
        lock (_lock)
        {
            _currentSession = newSession;
            Descriptor.PosStationId = newSession.PosStationId;
        }
    }

    /// <summary>
    /// Call to simulate TCP streaming RFID tag received from field.
    /// </summary>
    public void SimulateTagRead(string epc)
    {
        if (!_isListening || _currentSession == null) return;

        // The EPC is passed exactly as given, without trimming, blank check or case change, so the
        // deduplicator and the payload both see the same string. The readCount in the payload is
        // whatever the deduplicator reports for that tag.
        if (_deduplicator.ShouldProcessTag(epc, out int readCount))
        {
            var payload = new Dictionary<string, object?>
            {
                ["epc"] = epc,
                ["source"] = "TCP-IP",
                ["readCount"] = readCount
            };

            var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "rfid.read", payload);
            EventReceived?.Invoke(this, evt);
        }
    }

    public void Dispose()
    {
        _isListening = false;
        _cts?.Cancel();
        // Dispose cancels the source before disposing it, whereas StopListeningAsync only cancels.
        _cts?.Dispose();
    }
}
