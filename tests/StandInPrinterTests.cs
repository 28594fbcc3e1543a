using System.Diagnostics;
using BrineRex.BOCA;
using uniffi.printcore;
using Xunit;

namespace BrineRex.Tests;

/// <summary>The printcore bindings over the native stand-in and the measuring driver, against the stand-in printer.</summary>
public class StandInPrinterTests
{
    /// <summary>
    /// Shared by every print call: 203 dpi on 80 mm paper.
    /// </summary>
    private static readonly PrintOptions Options = PrintcoreMethods.ConstructPrintOptions(203, PaperWidth.Mm80);

    private static Process StartPrinter(int port, string output)
    {
        var printer = Process.Start(new ProcessStartInfo("node", $"{StartedApp.Root}/stubs/printer/printer.js --port {port} --out {output}")
        { RedirectStandardOutput = true })!;
        printer.StandardOutput.ReadLine(); // listening
        return printer;
    }

    private static void Stop(Process printer)
    {
        printer.Kill();
        printer.WaitForExit();
    }

    [Fact]
    public async Task MeasuringDriverTimesAStatusRequest()
    {
        using var printer = StartPrinter(9113, Directory.CreateTempSubdirectory("measure-").FullName);
        try
        {
            // The driver first asks Essentials whether the network is up, as the host answers it.
            typeof(Connectivity).GetMethod("SetCurrent", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
                .Invoke(null, [new BrineRex.Host.HostConnectivity()]);
            // Disposed after the connect, write and read, so both averages already have at least
            // one sample when they are checked.
            using var driver = new MeasureTcpDriver();
            await driver.ConnectAsync("127.0.0.1", 9113);
            // A status request; the reply must pass the same check the status tests use.
            driver.Write("<S1>"u8.ToArray());
            Assert.True((await driver.ReadAsync(64)).ValidBocaStatusResponse());
            Assert.True(driver.GetAverageConnectionMilliseconds() >= 0 && driver.GetAverageReadMilliseconds() >= 0);
        }
        finally { Stop(printer); }
    }

    [Fact]
    public void TestPageAndOnlineStatusFollowTheStandInPrinter()
    {
        var output = Directory.CreateTempSubdirectory("printcore-").FullName;
        // Built once before the printer starts and reused after it stops, so the same options show
        // both the online and the offline state.
        using var driver = PrintcoreMethods.ConstructDriverOptionsIp("127.0.0.1", 9111, PrinterProtocol.EscPos);

        using (var printer = StartPrinter(9111, output))
        {
            try
            {
                Assert.True(PrintcoreMethods.GetPrinterOnlineStatus(driver));
                PrintcoreMethods.PrintTestPage(driver, Options);
                // Reads the printer's output until it names received-2.bin, the file the test page
                // is expected to land in, so the file is complete before it is read.
                while (!printer.StandardOutput.ReadLine()!.Contains("received-2.bin")) { }
            }
            finally { Stop(printer); }
        }

        Assert.Contains("printcore test page\n203 dpi, 575 x 0 px",
            File.ReadAllText(Path.Combine(output, "received-2.bin")));
        Assert.False(PrintcoreMethods.GetPrinterOnlineStatus(driver));
        Assert.Throws<PrinterErrorFfi.Io>(() => PrintcoreMethods.PrintPdf(driver, [1, 2], Options));
    }

    [Fact]
    public void DevicesComeFromTheSettingsFileAndABadAddressIsAnInputError()
    {
        var devices = Path.GetTempFileName();
        File.WriteAllLines(devices, ["usb 0x0a43 0x0001 - Stand-in USB", "bluetooth 00:11:22:33:44:55 - Stand-in BT"]);
        // Set through setenv rather than the managed environment, because the native library reads
        // this variable.
        StartedApp.SetNativeEnvironment("BRINEREX_PRINTCORE_DEVICES", devices);

        var usb = Assert.Single(PrintcoreMethods.ListUsbDevices());
        Assert.Equal(((ushort)0x0a43, (ushort)0x0001, "Stand-in USB"), (usb.VendorId, usb.ProductId, usb.Name));
        var bluetooth = Assert.Single(PrintcoreMethods.ListBluetoothDevices());
        Assert.Equal(("00:11:22:33:44:55", "Stand-in BT"), (bluetooth.Address, bluetooth.Name));

        // 999 is not a valid address octet. The test expects an input error from both calls, not
        // an I/O error.
        using var bad = PrintcoreMethods.ConstructDriverOptionsIp("999.1.1.1", 9100, PrinterProtocol.EscPos);
        Assert.Throws<PrinterErrorFfi.Input>(() => PrintcoreMethods.PrintTestPage(bad, Options));
        Assert.Throws<PrinterErrorFfi.Input>(() => PrintcoreMethods.GetPrinterOnlineStatus(bad));
    }
}
