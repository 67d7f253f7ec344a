using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Retail-grade interface for all POS hardware peripherals: barcode scanners, RFID readers, cash drawers, receipt printers, and scales.
/// </summary>
public class HardwareDiscoveryManager : IDisposable
{
    /// <summary>
    /// Keyed by DeviceId. A second adapter with an id already present is neither added nor
    /// subscribed.
    /// </summary>
    private readonly ConcurrentDictionary<string, IDeviceAdapter> _adapters = new();
    private readonly object _lock = new();
    private PosSession? _activeSession;

    /// <summary>
    /// Raised when any lower-level device captures a physical hardware event (e.g. barcode scan, RFID tag read).
    /// </summary>
    public event EventHandler<HardwareEvent>? HardwareEventOccurred;

    /// <summary>
    /// Raised when the collection of active and compatible devices changes.
    /// </summary>
    public event EventHandler<List<DeviceDescriptor>>? DevicesChanged;

    /// <summary>
    /// Returns the list of all currently active and registered hardware adapters.
    /// </summary>
    public IReadOnlyCollection<IDeviceAdapter> ActiveAdapters => _adapters.Values.ToList();

    /// <summary>
    /// Returns a list of descriptors for discovered hardware.
    /// </summary>
    public List<DeviceDescriptor> GetDiscoveredDeviceDescriptors()
    {
        return _adapters.Values.Select(a => a.Descriptor).ToList();
    }

    /// <summary>
    /// Dynamically scans available system COM/TTY ports and peripherals to perform auto-discovery.
    /// </summary>
    public async Task<List<IDeviceAdapter>> DiscoverAndInitializeAsync(PosSession session, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _activeSession = session;
        }

        var discovered = new List<IDeviceAdapter>();

        // 1. HID Barcode Scanner (keyboard wedge)
        var hidScanner = new HidBarcodeAdapter();
        discovered.Add(hidScanner);

        // 2. Scan active COM ports for serial-based barcode scanners
        try
        {
            // An enumeration failure is swallowed, so discovery still yields the HID scanner, RFID
            // station, printer and drawer.
            var ports = SerialPort.GetPortNames();
            foreach (var portName in ports)
            {
                if (string.IsNullOrWhiteSpace(portName)) continue;

                var serialAdapter = new SerialBarcodeAdapter(portName);
                discovered.Add(serialAdapter);
            }
        }
        catch (Exception)
        {
            // Ignore enumeration failures on sandboxed platforms/Windows Service
        }

        // 3. UHF RFID station
        var rfidAdapter = new UhfRfidAdapter();
        discovered.Add(rfidAdapter);

        // 4. Windows receipt printer and cash drawer
        var installedPrinters = WindowsPrinterAdapter.GetInstalledPrinters();
        WindowsPrinterAdapter? mainPrinter = null;
        // Count is zero only when enumeration succeeds and finds nothing, because a failed
        // enumeration returns one placeholder name. The else branch then uses the default printer
        // name.
        if (installedPrinters.Count > 0)
        {
            mainPrinter = new WindowsPrinterAdapter(installedPrinters[0]);
            discovered.Add(mainPrinter);
        }
        else
        {
            mainPrinter = new WindowsPrinterAdapter();
            discovered.Add(mainPrinter);
        }

        // The drawer wraps this same printer instance, so it has to be built after mainPrinter is
        // chosen.
        var drawer = new CashDrawerAdapter(mainPrinter);
        discovered.Add(drawer);

        // Register and initialize all adapters
        foreach (var adapter in discovered)
        {
            // Registering before starting means events raised during start are already forwarded.
            // An adapter whose DeviceId is taken is still started and returned.
            RegisterAdapter(adapter);
            // Adapters start one at a time. A throw or a cancellation leaves the earlier ones
            // registered and listening.
            await adapter.StartListeningAsync(session, cancellationToken);
        }

        // Lists every registered adapter, including those from earlier calls.
        DevicesChanged?.Invoke(this, GetDiscoveredDeviceDescriptors());
        return discovered;
    }

    /// <summary>
    /// Registers an adapter and subscribes to its events.
    /// </summary>
    public void RegisterAdapter(IDeviceAdapter adapter)
    {
        if (_adapters.TryAdd(adapter.Descriptor.DeviceId, adapter))
        {
            adapter.EventReceived += OnAdapterEventReceived;
        }
    }

    /// <summary>
    /// Unregisters an adapter.
    /// </summary>
    public void UnregisterAdapter(string deviceId)
    {
        if (_adapters.TryRemove(deviceId, out var adapter))
        {
            // Unsubscribe before Dispose so nothing raised during disposal reaches
            // HardwareEventOccurred.
            adapter.EventReceived -= OnAdapterEventReceived;
            adapter.Dispose();
        }
    }

    private void OnAdapterEventReceived(object? sender, HardwareEvent evt)
    {
        HardwareEventOccurred?.Invoke(this, evt);
    }

    /// <summary>
    /// Updates the active session context on all attached devices.
    /// </summary>
    public void UpdateActiveSession(PosSession newSession)
    {
        lock (_lock)
        {
            _activeSession = newSession;
            foreach (var adapter in _adapters.Values)
            {
                adapter.UpdateSessionContext(newSession);
            }
        }
        // Raised after the lock is released, so handlers never run while it is held.
        DevicesChanged?.Invoke(this, GetDiscoveredDeviceDescriptors());
    }

    /// <summary>
    /// Stops all hardware adapters.
    /// </summary>
    public void StopAll()
    {
        foreach (var adapter in _adapters.Values)
        {
            try
            {
                // Blocks on each stop. A failure is swallowed so the remaining adapters still
                // stop.
                adapter.StopListeningAsync().GetAwaiter().GetResult();
            }
            catch (Exception)
            {
                // Isolated failure to avoid crashing service on stop
            }
        }
    }

    public void Dispose()
    {
        foreach (var adapter in _adapters.Values)
        {
            adapter.EventReceived -= OnAdapterEventReceived;
            adapter.Dispose();
        }
        _adapters.Clear();
    }
}
