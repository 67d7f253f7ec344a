/*
 * Reads barcodes from a scanner that streams text over a serial port and turns each
 * line-terminated string into a "barcode.scan" HardwareEvent. The constructor only builds the
 * SerialPort, at 9600 baud with 8 data bits, no parity and one stop bit by default.
 * StartListeningAsync records the session, hooks DataReceived and opens the port, and
 * StopListeningAsync unhooks the handler and closes the port. Incoming chunks accumulate in
 * _buffer, so a barcode split across several DataReceived calls is emitted once its terminator
 * arrives. SimulateScan injects a scan without using the port.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BRIVARA.ConnectAgent.Core.Models;

namespace BRIVARA.ConnectAgent.Core.Hardware;

/// <summary>
/// Adapter for Serial/COM port barcode scanners and fixed readers configured in stream mode.
/// </summary>
public class SerialBarcodeAdapter : IDeviceAdapter
{
    private SerialPort? _serialPort;
    private PosSession? _currentSession;
    private bool _isListening;
    /// <summary>
    /// Holds the text received since the last line terminator. It is locked on itself rather than
    /// on _lock, so reading does not contend with StartListeningAsync or UpdateSessionContext.
    /// </summary>
    private readonly StringBuilder _buffer = new();
    private readonly object _lock = new();

    public DeviceDescriptor Descriptor { get; }
    public bool IsListening => _isListening;

    public event EventHandler<HardwareEvent>? EventReceived;

    public SerialBarcodeAdapter(string portName, int baudRate = 9600, DeviceDescriptor? descriptor = null)
    {
        Descriptor = descriptor ?? new DeviceDescriptor
        {
            DeviceId = $"SCANNER-COM-{portName.ToUpperInvariant()}",
            DeviceType = "barcode_scanner",
            Manufacturer = "Serial Barcode Scanner",
            Model = $"USB Serial Scanner ({portName})",
            InterfaceType = "Virtual-COM",
            Capabilities = new List<string> { "SerialStream", "1D", "2D" },
            Status = "connected"
        };

        try
        {
            // If construction throws, _serialPort stays null. The adapter still registers and
            // reports listening, but no port data can arrive and only SimulateScan produces
            // events. The 500 ms timeouts bound blocking reads and writes.
            _serialPort = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One)
            {
                ReadTimeout = 500,
                WriteTimeout = 500
            };
        }
        catch (Exception)
        {
            // Port could not be created
        }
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

            // The IsOpen check keeps a second start call from attaching OnDataReceived twice. The
            // handler is attached before Open, so bytes arriving right after opening reach it. The
            // method returns true whether or not Open succeeded.
            if (_serialPort != null && !_serialPort.IsOpen)
            {
                try
                {
                    _serialPort.DataReceived += OnDataReceived;
                    _serialPort.Open();
                }
                catch (Exception)
                {
                    // Failed to open the COM port
                }
            }
        }
        return Task.FromResult(true);
    }

    private void OnDataReceived(object sender, SerialDataReceivedEventArgs e)
    {
        // This handler runs on the serial port's background thread. Data that arrives while
        // stopped or without a session is not read and stays in the port.
        if (_serialPort == null || !_serialPort.IsOpen || !_isListening || _currentSession == null) return;

        try
        {
            var readData = _serialPort.ReadExisting();
            lock (_buffer)
            {
                _buffer.Append(readData);
                var bufferedString = _buffer.ToString();

                // In COTS barcode devices, line terminations represent barcode end (EOD signal)
                if (bufferedString.Contains('\r') || bufferedString.Contains('\n'))
                {
                    // Only what ends in a terminator is a barcode; the start of the next one stays in the buffer
                    var end = bufferedString.LastIndexOfAny(new[] { '\r', '\n' });
                    // Example: a buffer of "123\r\n45" gives end = 4 (the '\n'). The substring
                    // "123\r" splits to the single barcode "123", and Remove(0, 5) leaves "45" to
                    // wait for its terminator. RemoveEmptyEntries drops the empty piece between
                    // '\r' and '\n', so CRLF, a lone CR and a lone LF all end a code.
                    var parts = bufferedString.Substring(0, end).Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var part in parts)
                    {
                        var barcode = part.Trim();
                        if (!string.IsNullOrWhiteSpace(barcode))
                        {
                            var payload = new Dictionary<string, object?>
                            {
                                ["barcode"] = barcode,
                                ["symbology"] = "AUTO",
                                ["source"] = "Virtual-COM",
                                ["port"] = _serialPort.PortName
                            };

                            var hwEvent = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "barcode.scan", payload);
                            // Subscribers run synchronously on the serial thread while the buffer
                            // lock is held. If one throws, the catch below swallows the exception
                            // and the buffer is not trimmed, so those barcodes are emitted again
                            // when the next data arrives.
                            EventReceived?.Invoke(this, hwEvent);
                        }
                    }
                    _buffer.Remove(0, end + 1);
                }
            }
        }
        catch (Exception)
        {
            // Prevent reader threads from going down on transient serial fails
        }
    }

    public Task<bool> StopListeningAsync(CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            _isListening = false;
            Descriptor.Status = "idle";

            if (_serialPort != null && _serialPort.IsOpen)
            {
                try
                {
                    // Unhooking before Close lets a later StartListeningAsync, which sees a closed
                    // port, attach the handler again without duplication.
                    _serialPort.DataReceived -= OnDataReceived;
                    _serialPort.Close();
                }
                catch (Exception)
                {
                    // Close silently
                }
            }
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
    /// Simulate/Inject a scan read manually from external triggers.
    /// </summary>
    public void SimulateScan(string barcode)
    {
        // Unlike port input, the barcode here is neither trimmed nor checked for blanks. The
        // symbology is fixed to "EAN13" and no port entry is added.
        if (!_isListening || _currentSession == null) return;
        var payload = new Dictionary<string, object?>
        {
            ["barcode"] = barcode,
            ["symbology"] = "EAN13",
            ["source"] = "Virtual-COM"
        };
        var evt = HardwareEvent.Create(_currentSession, Descriptor.DeviceId, "barcode.scan", payload);
        EventReceived?.Invoke(this, evt);
    }

    public void Dispose()
    {
        _isListening = false;
        if (_serialPort != null)
        {
            try
            {
                if (_serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                _serialPort.Dispose();
            }
            catch (Exception)
            {
                // Ignore cleanup errors
            }
            // Clearing the field makes any later StartListeningAsync skip opening a port.
            _serialPort = null;
        }
    }
}
