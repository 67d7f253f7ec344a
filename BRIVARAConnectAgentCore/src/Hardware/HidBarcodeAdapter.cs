/*
 * Wraps a keyboard-wedge USB scanner as a device adapter whose only data path is
 * ProcessScannedBarcode. The host passes in a finished barcode string. If the adapter is listening
 * and has a session, the string is trimmed and raised as a "barcode.scan" HardwareEvent tagged
 * with the descriptor's device id. StartListeningAsync and UpdateSessionContext set the session
 * and copy its station id onto the descriptor under one lock. StopListeningAsync and Dispose turn
 * listening off, and later scans are dropped.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Adapter for USB HID (Human Interface Device) handheld and desktop barcode scanners.
/// Acts as a keyboard wedge; completed barcodes are passed in through ProcessScannedBarcode.
/// </summary>
public class HidBarcodeAdapter : IDeviceAdapter
{
    private PosSession? _currentSession;
    private bool _isListening;
    private readonly object _lock = new();

    public DeviceDescriptor Descriptor { get; }
    public bool IsListening => _isListening;

    public event EventHandler<HardwareEvent>? EventReceived;

    public HidBarcodeAdapter(DeviceDescriptor? descriptor = null)
    {
        // Without a supplied descriptor, the id is the 12-character prefix plus the first six hex
        // digits of a fresh GUID, uppercased, e.g. "SCANNER-HID-3F9A1C". Each instance therefore
        // gets its own id, so the discovery manager's TryAdd accepts several HID scanners.
        Descriptor = descriptor ?? new DeviceDescriptor
        {
            DeviceId = $"SCANNER-HID-{Guid.NewGuid():N}".Substring(0, 18).ToUpperInvariant(),
            DeviceType = "barcode_scanner",
            Manufacturer = "Generic HID Scanner",
            Model = "USB POS Barcode Reader",
            InterfaceType = "USB-HID",
            Capabilities = new List<string> { "1D", "2D", "QR", "AutoTrigger" },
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
    /// Called when the hooked keyboard input represents a completed barcode (typically terminated by an Enter / CRLF character).
    /// </summary>
    public void ProcessScannedBarcode(string rawBarcode, string symbology = "AUTO")
    {
        // Blank input is dropped silently, and so is any scan that arrives before
        // StartListeningAsync, after StopListeningAsync or after Dispose.
        if (!_isListening || _currentSession == null || string.IsNullOrWhiteSpace(rawBarcode))
        {
            return;
        }

        var cleanBarcode = rawBarcode.Trim();
        // rawLength counts the trimmed text, so an input of "  12345\r\n" reports 5.
        var payload = new Dictionary<string, object?>
        {
            ["barcode"] = cleanBarcode,
            ["symbology"] = symbology,
            ["rawLength"] = cleanBarcode.Length,
            ["source"] = "USB-HID"
        };

        var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "barcode.scan", payload);
        EventReceived?.Invoke(this, evt);
    }

    public void Dispose()
    {
        _isListening = false;
        _currentSession = null;
    }
}
