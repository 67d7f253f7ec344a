/*
 * Represents a Windows spooler printer as a device adapter and reports receipt jobs as
 * HardwareEvents. The printer name comes from the constructor, or, if that is blank, from the
 * system default via PrinterSettings, and it shapes the descriptor id. GetInstalledPrinters lists
 * printer names for discovery, which uses the first entry. While listening with a session,
 * PrintReceipt raises "printer.job_completed" with the text length and cut flag, or
 * "printer.error" if building or raising that event throws.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing.Printing;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Adapter for Windows GDI-based Receipt and document printers.
/// Tracks printer status and print job results.
/// </summary>
public class WindowsPrinterAdapter : IDeviceAdapter
{
    private PosSession? _currentSession;
    private bool _isListening;
    private readonly string _printerName;
    private readonly object _lock = new();

    public DeviceDescriptor Descriptor { get; }
    public bool IsListening => _isListening;
    public string PrinterName => _printerName;

    public event EventHandler<HardwareEvent>? EventReceived;

    public WindowsPrinterAdapter(string? printerName = null, DeviceDescriptor? descriptor = null)
    {
        // Example: the name "Receipt Printer 1" yields the id "PRINTER-WIN-RECEIPT-PRINTER-1".
        // Only spaces are replaced; other characters stay as given.
        _printerName = string.IsNullOrWhiteSpace(printerName) ? GetDefaultPrinterName() : printerName;
        Descriptor = descriptor ?? new DeviceDescriptor
        {
            DeviceId = $"PRINTER-WIN-{_printerName.Replace(" ", "-").ToUpperInvariant()}",
            DeviceType = "receipt_printer",
            Manufacturer = "Windows Print Spooler",
            Model = _printerName,
            InterfaceType = "Windows-Spooler",
            Capabilities = new List<string> { "ESC-POS", "GraphicPrint", "Cutter", "CashDrawerKick" },
            Status = "connected"
        };
    }

    public static string GetDefaultPrinterName()
    {
        try
        {
            var settings = new PrinterSettings();
            // Any failure reading the printer settings returns a fixed placeholder name instead of
            // throwing, so the constructor does not fail at this step.
            return settings.PrinterName ?? "Generic / Text Only";
        }
        catch (Exception)
        {
            return "Standard Receipt Printer";
        }
    }

    public static List<string> GetInstalledPrinters()
    {
        var list = new List<string>();
        try
        {
            // If enumeration throws partway, the names already added stay in the list and the
            // placeholder is appended after them, so the failure path never returns an empty list.
            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                list.Add(name);
            }
        }
        catch (Exception)
        {
            list.Add("Default Receipt Printer");
        }
        return list;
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
    /// Reports the result of a receipt print job as a hardware event.
    /// </summary>
    public bool PrintReceipt(string receiptText, bool cutPaper = true)
    {
        // Returns false without raising an event when the adapter is stopped or has no session.
        if (!_isListening || _currentSession == null) return false;

        try
        {
            // The payload records only the text length and the cut flag. A null receiptText throws
            // at this point and ends up in the catch as a "printer.error" event.
            var payload = new Dictionary<string, object?>
            {
                ["printerName"] = _printerName,
                ["charactersPrinted"] = receiptText.Length,
                ["paperCut"] = cutPaper,
                ["status"] = "success"
            };

            var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "printer.job_completed", payload);
            // If a subscriber throws, the catch below handles it too: the same subscribers then
            // receive an error event and the call returns false.
            EventReceived?.Invoke(this, evt);
            return true;
        }
        catch (Exception ex)
        {
            var errPayload = new Dictionary<string, object?>
            {
                ["printerName"] = _printerName,
                ["error"] = ex.Message,
                ["status"] = "error"
            };
            var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "printer.error", errPayload);
            EventReceived?.Invoke(this, evt);
            return false;
        }
    }

    public void Dispose()
    {
        _isListening = false;
    }
}
