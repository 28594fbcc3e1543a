using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Runtime.InteropServices;
using BrineRex.ChannelData;
using BrineRex.Support;
using Xunit;

namespace BrineRex.Tests;

/// <summary>Runs stubs/start.sh, the README's start, on a fresh data folder and reads what the
/// stand-in server and printer print.</summary>
public sealed class StartedApp : IDisposable
{
    private readonly Process _process;
    private readonly BlockingCollection<string> _lines = new();
    public readonly string DataDir, Root;

    public StartedApp(string printerArgs = "", string serverArgs = "", string? dataDir = null, bool host = true)
    {
        DataDir = dataDir ?? Directory.CreateTempSubdirectory("brinerex-").FullName;
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "start.sh"))) root = Path.GetDirectoryName(root)!;
        Root = root;
        var start = new ProcessStartInfo(Path.Combine(root, "stubs", "start.sh"))
        { RedirectStandardOutput = true, RedirectStandardError = true };
        start.Environment["BRINEREX_DATA"] = DataDir;
        start.Environment["PRINTER_ARGS"] = printerArgs;
        start.Environment["SERVER_ARGS"] = serverArgs;
        start.Environment["NO_HOST"] = host ? "" : "1";
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
        _process.ErrorDataReceived += (_, e) => { if (e.Data is not null) _lines.Add(e.Data); };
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

    public Task<string> SendJob(string query) =>
        new HttpClient().GetStringAsync("http://127.0.0.1:8089/print?printer=standin-fgl&" + query);

    public void Dispose()
    {
        _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
    }
}

public class StartedAppTests
{
    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);

    [Fact]
    public async Task GuiChannelJobsPrintOnTheListedPrintersAndThePagesShowLogsPrintersAndJobs()
    {
        var dataDir = Directory.CreateTempSubdirectory("brinerex-").FullName;
        File.WriteAllText(Path.Combine(dataDir, "preferences.json"), """
            {"DirectUrl":"https://local.printhub.example/?printRoom=standin-print-room-0000000000001",
             "SharedPrinters":"standin-fgl",
             "SavedFGLPrinters":"[{\"uid\":\"standin-fgl\",\"name\":\"FGL\",\"print_protocol\":\"fgl\",\"driver\":{\"ip\":\"127.0.0.1\",\"port\":9100},\"dpi_x\":203.2,\"dpi_y\":203.2,\"native_width\":406,\"native_height\":1118,\"offset_x\":0,\"offset_y\":0}]",
             "SavedUsbPrinters":"[{\"uid\":\"usb-1\",\"name\":\"USB\",\"print_protocol\":\"escpos\",\"driver\":{\"usb_vendor_id\":2627,\"usb_product_id\":1,\"print_protocol\":\"escpos\"},\"offset_x\":0,\"offset_y\":0}]",
             "SavedBlePrinters":"[{\"uid\":\"ble-1\",\"name\":\"BLE\",\"print_protocol\":\"escpos\",\"driver\":{\"bluetooth\":\"00:11:22:33:44:55\",\"print_protocol\":\"escpos\"},\"offset_x\":0,\"offset_y\":0}]"}
            """);
        using var app = new StartedApp(serverArgs: "--no-auto", dataDir: dataDir, host: false);
        app.WaitFor("stand-ins ready");
        // The host runs in this process, as start.sh would run it, so the test can write to the GUI channel.
        Environment.SetEnvironmentVariable("BRINEREX_DATA", app.DataDir);
        Environment.SetEnvironmentVariable("BRINEREX_SPOOLER_QUEUES", "Office:600:816:1056;Microsoft Print to PDF:600:816:1056;Fax:200:816:1056");
        Environment.SetEnvironmentVariable("BRINEREX_SPOOLER_DIR", app.DataDir);
        setenv("SSL_CERT_FILE", Path.Combine(app.Root, "run", "server", "cert.pem"), 1);
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:8089", BypassOnLocal: true);
        var host = new Thread(() => typeof(BrineRex.Host.FilePreferences).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]))
        { IsBackground = true };
        host.Start();
        app.WaitFor("[server]", "info_changed", "standin-fgl");

        PrintJobRequest Request(string printer, string token)
        {
            var file = Path.Combine(app.DataDir, token + ".pdf");
            File.Copy(Path.Combine(app.Root, "stubs", "server", "tickets.pdf"), file);
            return new PrintJobRequest
            {
                FilePath = file, FileName = "tickets.pdf", SenderUid = "gui-test", ReceiverUid = "r",
                PrinterUid = printer, IdempotencyToken = token, Options = new PrintJobRequestOptions
                {
                    PageProgress = false, MonochromeAa = "auto", ResizeMode = "center", OverrideWidth = null,
                    OverrideHeight = null, SuccessCallUrl = "", DualSidePrint = false
                }
            };
        }
        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(Request("standin-fgl", "t-gui"));
        app.WaitFor("[server]", "print_success", "t-gui");

        // The printer list holds the system queue (the virtual ones blocklisted) and the saved printers.
        var printers = MauiProgram.SettingsManager.AllPrinters.ToList();
        Assert.Equal(["Office", "FGL", "USB", "BLE"], printers.Select(printer => printer.Name));
        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(Request(printers[0].PrinterUid, "t-xps"));
        app.WaitFor("[server]", "print_success", "t-xps");
        using (var xps = System.IO.Compression.ZipFile.OpenRead(Path.Combine(app.DataDir, "Office", "t-xps.xps")))
            Assert.Equal(2, xps.Entries.Count(entry => entry.FullName.EndsWith(".fpage")));
        Assert.Contains("600", File.ReadAllText(Path.Combine(app.DataDir, "Office", "t-xps.ticket.json")));

        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(Request("nope", "t-gui-unknown"));
        app.WaitFor("[server]", "print_fail", "t-gui-unknown", "no such printer");

        // The pages that Shell opens: ErrorsPage reads App.Print's warning back from SQLite, the others
        // list the libraries, the printers and the queued job.
        static Page Open(string route) => MainThread.InvokeOnMainThreadAsync(async () =>
        {
            await Shell.Current.GoToAsync(route);
            return ((IShellContentController)Shell.Current.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
        }).Result;
        var errorsPage = (ErrorsPage)Open("//ErrorsPage");
        for (var i = 0; i < 50 && errorsPage.Logs.Count == 0; i++) await Task.Delay(100);
        Assert.Contains(errorsPage.Logs, entry => entry.Message == "received print job for nope, but no such printer is known");
        Assert.NotEmpty(((OpenSourceLibraries)Open("//OpenSourceLibraries")).Libraries);
        var mainPage = Open("//MainPage");
        Assert.Equal(["Office", "FGL", "USB", "BLE"], new[] { "Os", "Network", "Usb", "Bluetooth" }.SelectMany(kind =>
            BindableLayout.GetItemsSource(mainPage.FindByName<StackLayout>(kind + "PrinterCollection")).Cast<IPrinter>().Select(printer => printer.Name)));
        var jobs = Open("//PrintQueue").FindByName<CollectionView>("JobsView");
        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(Request("standin-fgl", "t-queued"));
        IEnumerable<PrintWorkerPrintJob> Listed() => (IEnumerable<PrintWorkerPrintJob>)jobs.ItemsSource;
        for (var i = 0; i < 50 && !Listed().Any(); i++) await Task.Delay(20);
        Assert.Equal("t-queued", Listed().Single().Request.IdempotencyToken);
        app.WaitFor("[server]", "print_success", "t-queued");

        // AddNewNetworkPrinter, opened from MainPage: a missing address is refused with its message, the
        // stand-in printer answers the connection test, and the saved printer joins the list.
        static void Click(Element view, string text) =>
            ((IButtonController)view.GetVisualTreeDescendants().OfType<Button>().First(button => button.Text == text)).SendClicked();
        static async Task Alerted(string text)
        {
            for (var i = 0; i < 100 && !BrineRex.Host.HostAlerts.Shown.Contains(text); i++) await Task.Delay(100);
            Assert.Contains(text, BrineRex.Host.HostAlerts.Shown);
        }
        await MainThread.InvokeOnMainThreadAsync(() => Click(mainPage, "+ Hinzufügen"));
        var form = (ContentPage)mainPage.Navigation.NavigationStack.Last();
        var fields = (AddNewNetworkPrinter)form.Content;
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            fields.FindByName<Picker>("ProtocolPicker").SelectedIndex = 0;
            fields.FindByName<Entry>("PrinterNameEntry").Text = "Added";
            Click(form, "Drucker hinzufügen");
        });
        await Alerted("Validierungsfehler: IP Adresse ist erforderlich");
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            fields.FindByName<Entry>("IpAddressEntry").Text = "127.0.0.1";
            Click(form, "Verbindung Prüfen");
        });
        await Alerted("Verbindung hergestellt: Die Verbindung zum Drucker wurde erfolgreich hergestellt");
        await MainThread.InvokeOnMainThreadAsync(() => Click(form, "Drucker hinzufügen"));
        for (var i = 0; i < 50 && !MauiProgram.SettingsManager.NetworkPrinters.Any(printer => printer.Name == "Added"); i++) await Task.Delay(100);
        Assert.Contains("\"Added\"", Preferences.Get("SavedFGLPrinters", ""));
        Assert.Contains(BindableLayout.GetItemsSource(mainPage.FindByName<StackLayout>("NetworkPrinterCollection")).Cast<IPrinter>(),
            printer => printer.Name == "Added");

        // SettingsPage: Reset frees the direct URL, a bad one is not taken, a good one is saved and
        // the socket worker joins its print room.
        var settings = Open("//SettingsPage");
        var directUrl = settings.FindByName<Entry>("DirectUrl");
        var room = "standin-print-room-0000000000002";
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            ((IButtonController)settings.GetVisualTreeDescendants().OfType<Button>().First(button => button.Text == "Reset")).SendClicked();
            directUrl.Text = "https://other.example/?printRoom=" + room;
        });
        Assert.True(directUrl.IsEnabled);
        Assert.False(Preferences.ContainsKey("DirectUrl"));
        await MainThread.InvokeOnMainThreadAsync(() => directUrl.Text = "https://local.printhub.example/?printRoom=" + room);
        Assert.False(directUrl.IsEnabled);
        Assert.Equal("https://local.printhub.example/?printRoom=" + room, Preferences.Get("DirectUrl", ""));
        app.WaitFor("[server]", "connect_instance " + room);

        // The log upload worker sends the stored log a minute after the start.
        app.WaitFor("[server]", "log upload from", "entries");

        // The tray menu shows the window and quits the app through App.QuitAll.
        var tray = (MenuFlyout)FlyoutBase.GetContextFlyout((BindableObject)mainPage.Resources["TrayIcon"]);
        await MainThread.InvokeOnMainThreadAsync(() =>
        {
            Application.Current!.Windows[0].Page!.IsVisible = false;
            ((MenuFlyoutItem)tray.First(item => item is MenuFlyoutItem { Text: "Show Window" })).Command.Execute(null);
        });
        Assert.True(Application.Current!.Windows[0].Page!.IsVisible);
        await MainThread.InvokeOnMainThreadAsync(() => ((MenuFlyoutItem)tray.Last()).Command.Execute(null));
        Assert.True(host.Join(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task ServerJobsArePrintedOrRefusedAsSocketWorkerSaysAndSettingsSurviveARestart()
    {
        string dataDir, deviceUid;
        using (var app = new StartedApp())
        {
            dataDir = app.DataDir;
            deviceUid = app.WaitFor("[server]", "register from").Split("register from ")[1][..36];
            app.WaitFor("[server]", "connect_instance standin-print-room-0000000000001");
            app.WaitFor("[server]", "info_changed", "\"printer_uid\":\"standin-fgl\"");
            app.WaitFor("[printer]", "connection closed: 2 page(s)");
            app.WaitFor("[server]", "print_success");

            await app.SendJob("token=t-held&order=o1&page_index=1&page_count=2");
            await app.SendJob("token=t-first&order=o1&page_index=0&page_count=2");
            app.WaitFor("[server]", "print_success", "t-first");
            app.WaitFor("[server]", "print_success", "t-held");

            await app.SendJob("token=t-first");
            app.WaitFor("Ignoring duplicate print job t-first");
            await app.SendJob("token=t-http&file=http://local.printhub.example/files/tickets.pdf");
            app.WaitFor("[server]", "print_fail", "t-http", "invalid url protocol");
            await app.SendJob("token=t-other&file=https://other.example/files/tickets.pdf");
            app.WaitFor("[server]", "print_fail", "t-other", "unsafe url host");
            await app.SendJob("token=t-unknown&printer=nope");
            app.WaitFor("[server]", "print_fail", "t-unknown", "no such printer");
        }

        // After a restart the device uid and the saved printer are still there.
        using var restarted = new StartedApp(serverArgs: "--no-auto", dataDir: dataDir);
        restarted.WaitFor("[server]", "connect_instance " + deviceUid);
        restarted.WaitFor("[server]", "info_changed", "\"printer_uid\":\"standin-fgl\"");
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
    public void AnEscPosNetworkPrinterGetsTheServersPdfThroughPrintcore()
    {
        var dataDir = Directory.CreateTempSubdirectory("brinerex-").FullName;
        File.WriteAllText(Path.Combine(dataDir, "preferences.json"), """
            {"DirectUrl":"https://local.printhub.example/?printRoom=standin-print-room-0000000000001",
             "SharedPrinters":"standin-escpos",
             "SavedFGLPrinters":"[{\"uid\":\"standin-escpos\",\"name_id\":\"standin-escpos\",\"name\":\"ESC/POS\",\"model\":\"ESC/POS\",\"color\":false,\"print_protocol\":\"escpos\",\"driver\":{\"ip\":\"127.0.0.1\",\"port\":9100},\"dpi_x\":203.2,\"dpi_y\":203.2,\"native_width\":576,\"native_height\":800,\"offset_x\":0,\"offset_y\":0}]"}
            """);
        using var app = new StartedApp(dataDir: dataDir);
        // The status checks connect too; the job is the connection that got ESC @ and the PDF.
        while (!File.ReadAllText(app.WaitFor("[printer]", "connection closed").Split(" in ")[1]).StartsWith("\u001b@%PDF")) { }
        app.WaitFor("[server]", "print_success");
    }
}
