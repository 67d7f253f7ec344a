using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Adapter for the cash drawer wired to the receipt printer, which opens it with its drawer kick.
/// </summary>
public class CashDrawerAdapter : IDeviceAdapter
{
    private bool _isListening;
    private readonly object _lock = new();

    public DeviceDescriptor Descriptor { get; }
    public bool IsListening => _isListening;

    /// <summary>
    /// The drawer reports nothing of its own; its kicks go through the printer.
    /// </summary>
    public event EventHandler<HardwareEvent> EventReceived { add { } remove { } }

    public CashDrawerAdapter(WindowsPrinterAdapter printer)
    {
        Descriptor = new DeviceDescriptor
        {
            DeviceId = printer.Descriptor.DeviceId.Replace("PRINTER-", "DRAWER-"),
            DeviceType = "cash_drawer",
            Manufacturer = "Printer-Driven Cash Drawer",
            Model = $"Cash Drawer on {printer.PrinterName}",
            InterfaceType = "Printer-Kick",
            Capabilities = new List<string> { "DrawerKick" },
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
            Descriptor.PosStationId = newSession.PosStationId;
        }
    }

    public void Dispose()
    {
        _isListening = false;
    }
}
