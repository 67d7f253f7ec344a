using System.Collections.Concurrent;
using System.Diagnostics;
using BRIVARA.ConnectAgent.Core.Hardware;
using BRIVARA.ConnectAgent.Core.Models;
using static BRIVARA.ConnectAgent.Tests.TestSupport;

namespace BRIVARA.ConnectAgent.Tests;

public class HardwareTests
{
    [Fact]
    public async Task Discovery_StartsEveryKind_ForwardsEvents_UpdatesSession_RegistersAndStops()
    {
        using var manager = new HardwareDiscoveryManager();
        var events = new List<HardwareEvent>();
        manager.HardwareEventOccurred += (_, e) => events.Add(e);

        // Discovery has to yield adapters of exactly these four kinds, and each must already be
        // listening.
        var adapters = await manager.DiscoverAndInitializeAsync(Session());
        Assert.Equal(new[] { "barcode_scanner", "cash_drawer", "receipt_printer", "uhf_rfid_reader" },
            adapters.Select(a => a.Descriptor.DeviceType).Distinct().Order());
        Assert.All(adapters, a => Assert.True(a.IsListening));

        // This adapter starts in PSS-1. The event below has to carry PSS-2, so UpdateActiveSession
        // must reach adapters registered after discovery.
        var tcp = new TcpRfidAdapter("127.0.0.1");
        manager.RegisterAdapter(tcp);
        await tcp.StartListeningAsync(Session());
        manager.UpdateActiveSession(Session("PSS-2"));

        // The same EPC in another case with spaces counts as a duplicate, so only one event is
        // raised.
        tcp.SimulateTagRead("e2801160");
        tcp.SimulateTagRead(" E2801160 ");
        var read = Assert.Single(events);
        Assert.Equal(("rfid.read", "PSS-2", tcp.Descriptor.DeviceId), (read.EventType, read.PosSessionId, read.DeviceId));

        manager.UnregisterAdapter(tcp.Descriptor.DeviceId);
        Assert.DoesNotContain(tcp, manager.ActiveAdapters);
        manager.StopAll();
        Assert.All(manager.ActiveAdapters, a => Assert.False(a.IsListening));
    }

    [Fact]
    public async Task SerialScanner_TurnsLinesFromThePortIntoScans()
    {
        var dir = TempDir();
        // socat links two pseudo-terminals. The adapter opens one end and the test writes to the
        // other as a scanner would, so socat must be on the PATH.
        using var socat = Process.Start("socat", $"pty,raw,echo=0,link={dir}/scanner pty,raw,echo=0,link={dir}/host")!;
        await WaitUntil(() => File.Exists($"{dir}/scanner") && File.Exists($"{dir}/host"));

        using var scanner = new SerialBarcodeAdapter($"{dir}/scanner");
        var events = new ConcurrentQueue<HardwareEvent>();
        scanner.EventReceived += (_, e) => events.Enqueue(e);
        await scanner.StartListeningAsync(Session());

        // The second barcode comes in two writes 300 ms apart, so a partial line must be held
        // until CRLF: "59012" + "34123457" gives 5901234123457.
        await File.WriteAllTextAsync($"{dir}/host", "4006381333931\r\n59012");
        await Task.Delay(300);
        await File.WriteAllTextAsync($"{dir}/host", "34123457\r\n");
        await WaitUntil(() => events.Count == 2);
        Assert.Equal(new object?[] { "4006381333931", "5901234123457" }, events.Select(e => e.Payload["barcode"]));
        Assert.All(events, e => Assert.Equal("barcode.scan", e.EventType));

        scanner.SimulateScan("96385074");
        Assert.Equal("96385074", events.Last().Payload["barcode"]);
        socat.Kill();
    }

    [Fact]
    public async Task UhfRfid_DeduplicatesWithinTheWindow_AndSummarisesAnInventory()
    {
        // The window is 300 ms. The 400 ms delay below lets E280A raise an event again.
        using var reader = new UhfRfidAdapter(dedupWindow: TimeSpan.FromMilliseconds(300));
        var events = new List<HardwareEvent>();
        reader.EventReceived += (_, e) => events.Add(e);
        await reader.StartListeningAsync(Session());

        reader.StartInventory();
        Assert.True(reader.ProcessTagRead("e280a"));
        Assert.False(reader.ProcessTagRead(" E280A "));
        Assert.True(reader.ProcessTagRead("E280B"));
        await Task.Delay(400);
        Assert.True(reader.ProcessTagRead("E280A"));
        // The suppressed duplicate is still counted: E280A has 3 reads (e280a, " E280A ", and the
        // read after the window), and with E280B's one read that gives totalReads 4.
        Assert.Equal(("E280A", 3), (events.Last().Payload["epc"], events.Last().Payload["readCount"]));

        var summary = reader.StopInventory()!;
        Assert.Equal("rfid.inventory.completed", summary.EventType);
        Assert.Equal(new[] { "E280A", "E280B" }, ((List<string>)summary.Payload["uniqueTags"]!).Order());
        Assert.Equal((2, 4), (summary.Payload["count"], summary.Payload["totalReads"]));
    }

    [Fact]
    public async Task Printer_FallsBackOffWindows_AndReportsAPrintedReceipt()
    {
        // The test expects these fixed fallback names, and the installed list and the default name
        // differ.
        Assert.Equal(new[] { "Default Receipt Printer" }, WindowsPrinterAdapter.GetInstalledPrinters());
        Assert.Equal("Standard Receipt Printer", WindowsPrinterAdapter.GetDefaultPrinterName());

        using var printer = new WindowsPrinterAdapter();
        // Printing before StartListeningAsync fails and raises no event.
        Assert.False(printer.PrintReceipt("TOTAL 9.99"));
        HardwareEvent? printed = null;
        printer.EventReceived += (_, e) => printed = e;
        await printer.StartListeningAsync(Session());

        Assert.True(printer.PrintReceipt("TOTAL 9.99"));
        Assert.Equal("printer.job_completed", printed!.EventType);
        // "TOTAL 9.99" is 10 characters.
        Assert.Equal(("Standard Receipt Printer", 10), (printed.Payload["printerName"], printed.Payload["charactersPrinted"]));
    }
}
