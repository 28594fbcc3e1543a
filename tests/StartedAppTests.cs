using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace BrineRex.Tests;

/// <summary>Runs stubs/start.sh, the README's start, on a fresh data folder and reads what the
/// stand-in server and printer print.</summary>
public sealed class StartedApp : IDisposable
{
    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();
    /// <summary>Every line so far, also those that WaitFor passed over.</summary>
    public readonly ConcurrentQueue<string> Seen = new();
    public readonly string DataDir;

    /// <summary>The repository root, found upward from the test binaries.</summary>
    public static readonly string Root = FindRoot(AppContext.BaseDirectory);

    private static string FindRoot(string folder) =>
        File.Exists(Path.Combine(folder, "stubs", "start.sh")) ? folder : FindRoot(Path.GetDirectoryName(folder)!);

    /// <summary>Sets a variable in the process environment that native code (OpenSSL, printcore) reads.</summary>
    [DllImport("libc", EntryPoint = "setenv")]
    public static extern int SetNativeEnvironment(string name, string value, int overwrite = 1);

    public StartedApp(string printerArgs = "", string serverArgs = "", string? dataDir = null, bool host = true)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("brinerex-").FullName;
        var start = new ProcessStartInfo(Path.Combine(Root, "stubs", "start.sh"))
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["BRINEREX_DATA"] = DataDir;
        start.Environment["PRINTER_ARGS"] = printerArgs;
        start.Environment["SERVER_ARGS"] = serverArgs;
        start.Environment["NO_HOST"] = host ? "" : "1";
        _process = Process.Start(start)!;
        DataReceivedEventHandler keep = (_, e) => { if (e.Data is not null) { _lines.Add(e.Data); Seen.Enqueue(e.Data); } };
        _process.OutputDataReceived += keep;
        _process.ErrorDataReceived += keep;
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    /// <summary>The next line holding all the parts, waiting up to a minute and a half.</summary>
    public string WaitFor(params string[] parts)
    {
        var until = DateTime.UtcNow.AddSeconds(90);
        while (_lines.TryTake(out var line, until - DateTime.UtcNow))
            if (parts.All(line.Contains)) return line;
        throw new TimeoutException(string.Join(" ", parts));
    }

    /// <summary>A line so far that matches, in any order with the other lines (the printer and the
    /// server are two processes), waiting up to ten seconds.</summary>
    public async Task Saw(Func<string, bool> match)
    {
        await InProcessApp.Until(() => Seen.Any(match));
        Assert.Contains(Seen, line => match(line));
    }

    public Task<string> SendJob(string query) => Control("print?printer=standin-fgl&" + query);

    /// <summary>A control request to the stand-in server (print, info, restore).</summary>
    public Task<string> Control(string query) => new HttpClient().GetStringAsync("http://127.0.0.1:8089/" + query);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

[Collection("stand-ins")]
public class StartedAppTests
{
    [Fact]
    public async Task ServerJobsArePrintedOrRefusedAsSocketWorkerSaysAndSettingsSurviveARestart()
    {
        string dataDir, deviceUid;
        using (var app = new StartedApp())
        {
            dataDir = app.DataDir;
            deviceUid = app.WaitFor("[server]", "register from").Split("register from ")[1][..36];
            app.WaitFor("[server]", "connect_instance standin-print-room-0000000000001");
            // The first job follows the first info_response or info_changed that lists the printer.
            app.WaitFor("[server]", "info_", "\"printer_uid\":\"standin-fgl\"");
            app.WaitFor("[server]", "print_success");
            await app.Saw(line => line.StartsWith("[printer]") && line.Contains("connection closed: 2 page(s)"));
            // Each column's graphic data runs from its first to its last dark pixel.
            var printed = File.ReadAllText(app.Seen.First(line => line.Contains("connection closed: 2 page(s)")).Split(" bytes in ")[1], System.Text.Encoding.Latin1);
            var columns = System.Text.RegularExpressions.Regex.Matches(printed, @"<G(\d+)>");
            Assert.NotEmpty(columns);
            Assert.All(columns, column => Assert.Equal('\u0001', printed[column.Index + column.Length + int.Parse(column.Groups[1].Value) - 1]));

            // A plain job and two later pages of an order at once: the pages wait for page 0.
            await app.SendJob("token=t-plain");
            await app.SendJob("token=t-third&order=o1&page_index=2&page_count=3");
            await app.SendJob("token=t-second&order=o1&page_index=1&page_count=3");
            app.WaitFor("[server]", "print_success", "t-plain");
            await Task.Delay(3000);
            Assert.DoesNotContain(app.Seen, line => line.Contains("print_success") && line.Contains("t-second"));
            await app.SendJob("token=t-first&order=o1&page_index=0&page_count=3");
            app.WaitFor("[server]", "print_success", "t-first");
            app.WaitFor("[server]", "print_success", "t-second");
            app.WaitFor("[server]", "print_success", "t-third");

            await app.SendJob("token=t-first");
            app.WaitFor("Ignoring duplicate print job t-first");
            await app.SendJob("token=t-http&file=http://local.printhub.example/files/tickets.pdf");
            app.WaitFor("[server]", "print_fail", "t-http", "invalid url protocol");
            await app.SendJob("token=t-other&file=https://other.example/files/tickets.pdf");
            app.WaitFor("[server]", "print_fail", "t-other", "unsafe url host");
            // A page whose download fails is reported and counted, so the next page prints.
            await app.SendJob("token=t-after&order=o2&page_index=1&page_count=2");
            await app.SendJob("token=t-404&order=o2&page_index=0&page_count=2&file=https://local.printhub.example/missing.pdf");
            app.WaitFor("[server]", "print_fail", "t-404", "download failed");
            app.WaitFor("[server]", "print_success", "t-after");
            await app.SendJob("token=t-base64&file=data:application/pdf;base64,%25%25");
            app.WaitFor("[server]", "print_fail", "t-base64", "invalid url-data");
            await app.SendJob("token=t-unknown&printer=nope");
            app.WaitFor("[server]", "print_fail", "t-unknown", "no such printer");

            await app.Control("info");
            app.WaitFor("[server]", "info_response", "\"printer_uid\":\"standin-fgl\"");
            // A backup file as SettingsPage saves it, with other shared printers.
            var backup = Path.Combine(dataDir, "backup.ba");
            File.WriteAllText(backup, """{"settings":{"app_version":"1.0.0.0","shared_printers":"standin-fgl;restored"}}""");
            await app.Control("restore?file=" + backup);
            app.WaitFor("Worker restored settings from restore_backup");
            app.WaitFor("[server]", "info_changed");
            Assert.Contains("\"SharedPrinters\":\"standin-fgl;restored\"", File.ReadAllText(Path.Combine(dataDir, "preferences.json")));
        }

        // After a restart the device uid and the saved printer are still there.
        using var restarted = new StartedApp(serverArgs: "--no-auto", dataDir: dataDir);
        restarted.WaitFor("[server]", "connect_instance " + deviceUid);
        restarted.WaitFor("[server]", "info_", "\"printer_uid\":\"standin-fgl\"");
    }

    [Fact]
    public void PrinterFaultsRaiseAWarningAndSilenceFailsTheJob()
    {
        using (var app = new StartedApp("--paper-out 2"))
        {
            app.WaitFor("[server]", "print_warning", "\"paused\":true");
            app.WaitFor("[server]", "print_success");
        }
        using (var app = new StartedApp("--silent"))
            app.WaitFor("[server]", "print_fail");
    }

    [Fact]
    public async Task AnEscPosNetworkPrinterGetsTheServersPdfThroughPrintcore()
    {
        var dataDir = Directory.CreateTempSubdirectory("brinerex-").FullName;
        File.WriteAllText(Path.Combine(dataDir, "preferences.json"), """
            {"DirectUrl":"https://local.printhub.example/?printRoom=standin-print-room-0000000000001",
             "SharedPrinters":"standin-escpos",
             "SavedFGLPrinters":"[{\"uid\":\"standin-escpos\",\"name_id\":\"standin-escpos\",\"name\":\"ESC/POS\",\"model\":\"ESC/POS\",\"color\":false,\"print_protocol\":\"escpos\",\"driver\":{\"ip\":\"127.0.0.1\",\"port\":9100},\"dpi_x\":203.2,\"dpi_y\":203.2,\"native_width\":576,\"native_height\":800,\"offset_x\":0,\"offset_y\":0}]"}
            """);
        using var app = new StartedApp(dataDir: dataDir);
        app.WaitFor("[server]", "print_success");
        // The status checks connect too; the job is the connection that got ESC @ and the PDF.
        await app.Saw(line => line.StartsWith("[printer]") && line.Contains("connection closed")
            && File.ReadAllText(line.Split(" in ")[1]).StartsWith("\u001b@%PDF"));
    }
}
