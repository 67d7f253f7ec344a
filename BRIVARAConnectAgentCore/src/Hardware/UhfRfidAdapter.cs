/*
 * Wraps a USB or serial UHF RFID reader whose reads arrive through ProcessTagRead. Each read is
 * filtered by an EpcDeduplicator, with an 800 ms window unless another is given, before an
 * "rfid.read" HardwareEvent is raised for the current session. StartInventory and StopInventory
 * bracket a counting cycle on the same deduplicator. StopInventory reports the unique tags and
 * total reads as one "rfid.inventory.completed" event. The start, stop and update methods set the
 * session and listening flag under _lock, and ProcessTagRead checks both before each read.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Adapter for COTS USB/Serial UHF Gen2 RFID Readers (Desktop wands or inventory terminals).
/// Processes EPC reads with deduplication checking.
/// </summary>
public class UhfRfidAdapter : IDeviceAdapter
{
    private PosSession? _currentSession;
    private bool _isListening;
    private readonly EpcDeduplicator _deduplicator;
    private readonly object _lock = new();

    public DeviceDescriptor Descriptor { get; }
    public bool IsListening => _isListening;
    /// <summary>
    /// Exposes the same deduplicator instance that every read passes through.
    /// </summary>
    public EpcDeduplicator Deduplicator => _deduplicator;

    public event EventHandler<HardwareEvent>? EventReceived;

    public UhfRfidAdapter(DeviceDescriptor? descriptor = null, TimeSpan? dedupWindow = null)
    {
        _deduplicator = new EpcDeduplicator(dedupWindow ?? TimeSpan.FromMilliseconds(800));

        // The default id keeps the 9-character prefix and six hex digits of a new GUID,
        // uppercased, e.g. "RFID-UHF-7C02AB".
        Descriptor = descriptor ?? new DeviceDescriptor
        {
            DeviceId = $"RFID-UHF-{Guid.NewGuid():N}".Substring(0, 15).ToUpperInvariant(),
            DeviceType = "uhf_rfid_reader",
            Manufacturer = "UHF Gen2 RFID Reader",
            Model = "Fixed/Desktop UHF RFID Station",
            InterfaceType = "Virtual-COM",
            Capabilities = new List<string> { "ISO18000-6C", "EPC-Gen2", "InventoryMode", "DeduplicationEngine" },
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
        }
        return Task.FromResult(true);
    }

    public Task<bool> StopListeningAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _isListening = false;
            Descriptor.Status = "idle";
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
    /// Callback/Method to process a raw RFID tag incoming read from the antenna/USB driver.
    /// </summary>
    public bool ProcessTagRead(string epc, int rssi = -50, int antenna = 1)
    {
        if (!_isListening || _currentSession == null || string.IsNullOrWhiteSpace(epc))
        {
            return false;
        }

        // Use the deduplication engine
        if (_deduplicator.ShouldProcessTag(epc, out var readCount))
        {
            var payload = new Dictionary<string, object?>
            {
                ["epc"] = epc.Trim().ToUpperInvariant(),
                ["rssi"] = rssi,
                ["antenna"] = antenna,
                ["readCount"] = readCount,
                ["protocol"] = "ISO18000-6C",
                ["timestamp"] = DateTime.UtcNow.ToString("o")
            };

            var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "rfid.read", payload);
            EventReceived?.Invoke(this, evt);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Begins a warehouse or store inventory scan cycle.
    /// </summary>
    public void StartInventory()
    {
        _deduplicator.StartInventorySession();
    }

    /// <summary>
    /// Stops inventory session, yields total results list, and emits inventory summary event.
    /// </summary>
    public HardwareEvent? StopInventory()
    {
        // StopInventory checks only for a session, not the listening flag, so it still emits a
        // summary after StopListeningAsync. Without a session it returns null and never calls
        // StopInventorySession.
        if (_currentSession == null) return null;

        var uniqueTags = _deduplicator.StopInventorySession(out int totalReads);

        var payload = new Dictionary<string, object?>
        {
            ["uniqueTags"] = uniqueTags,
            ["count"] = uniqueTags.Count,
            ["totalReads"] = totalReads,
            ["timestamp"] = DateTime.UtcNow.ToString("o")
        };

        var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "rfid.inventory.completed", payload);
        EventReceived?.Invoke(this, evt);
        return evt;
    }

    public void Dispose()
    {
        _isListening = false;
        _currentSession = null;
        // Dispose also resets the deduplicator that is shared through the Deduplicator property.
        _deduplicator.Reset();
    }
}
