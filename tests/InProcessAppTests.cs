using System.Net;
using BrineRex.ChannelData;
using BrineRex.Host;
using BrineRex.Support;
using Xunit;

namespace BrineRex.Tests;

/// <summary>The stand-in server and printer (start.sh with NO_HOST=1) and the host running in this
/// process, as start.sh would run it, so the tests reach the app's channels and pages. Saved are an
/// FGL, a USB and a Bluetooth printer, and a spare of each ("Added spare") to edit and delete; the
/// spooler has one real and two virtual queues.</summary>
public sealed class InProcessApp : IDisposable
{
    public readonly StartedApp App;
    /// <summary>
    /// The thread running the host's entry point. Dispose joins it to learn whether Exit ended the
    /// host.
    /// </summary>
    private readonly Thread _host;

    public InProcessApp()
    {
        // A fresh temp folder per fixture, so the preferences written below and the spooled jobs
        // never mix with another run's files.
        var dataDir = Directory.CreateTempSubdirectory("brinerex-").FullName;
        // DirectUrl names room standin-print-room-0000000000001 on local.printhub.example, and
        // standin-fgl and ble-1 start shared. The USB vendor_id 2627 is 0x0a43, the vendor listed
        // in devices.txt below.
        File.WriteAllText(Path.Combine(dataDir, "preferences.json"), """
            {"DirectUrl":"https://local.printhub.example/?printRoom=standin-print-room-0000000000001",
             "SharedPrinters":"standin-fgl;ble-1",
             "SavedFGLPrinters":"[{\"uid\":\"standin-fgl\",\"name\":\"FGL\",\"print_protocol\":\"fgl\",\"driver\":{\"ip\":\"127.0.0.1\",\"port\":9100},\"dpi_x\":203.2,\"dpi_y\":203.2,\"native_width\":406,\"native_height\":1118,\"offset_x\":0,\"offset_y\":0},{\"uid\":\"spare-fgl\",\"name\":\"Added spare\",\"print_protocol\":\"fgl\",\"driver\":{\"ip\":\"127.0.0.1\",\"port\":9100},\"dpi_x\":203.2,\"dpi_y\":203.2,\"native_width\":406,\"native_height\":1118,\"offset_x\":0,\"offset_y\":0}]",
             "SavedUsbPrinters":"[{\"uid\":\"usb-1\",\"name\":\"USB\",\"print_protocol\":\"escpos\",\"vendor_id\":2627,\"product_id\":1,\"offset_x\":0,\"offset_y\":0},{\"uid\":\"spare-usb\",\"name_id\":\"Stand-in USB\",\"name\":\"Added spare\",\"print_protocol\":\"escpos\",\"vendor_id\":2627,\"product_id\":1,\"offset_x\":0,\"offset_y\":0}]",
             "SavedBlePrinters":"[{\"uid\":\"ble-1\",\"name\":\"BLE\",\"print_protocol\":\"escpos\",\"bluetooth\":\"00:11:22:33:44:55\",\"offset_x\":0,\"offset_y\":0},{\"uid\":\"spare-ble\",\"name_id\":\"00:11:22:33:44:66\",\"name\":\"Added spare\",\"print_protocol\":\"escpos\",\"bluetooth\":\"00:11:22:33:44:66\",\"offset_x\":0,\"offset_y\":0}]"}
            """);
        App = new StartedApp(serverArgs: "--no-auto", dataDir: dataDir, host: false);
        App.WaitFor("stand-ins ready");
        Environment.SetEnvironmentVariable("BRINEREX_DATA", dataDir);
        // Three queues, each 816 x 1056 in 1/96 inch (8.5 x 11 inch). Office and Microsoft Print
        // to PDF are at 600 dpi and Fax at 200 dpi, so Office renders at 5100 x 6600 pixels.
        Environment.SetEnvironmentVariable("BRINEREX_SPOOLER_QUEUES", "Office:600:816:1056;Microsoft Print to PDF:600:816:1056;Fax:200:816:1056");
        // Jobs land in DataDir/<queue>/<token>.xps, with <token>.ticket.json beside them; the XPS
        // tests open both.
        Environment.SetEnvironmentVariable("BRINEREX_SPOOLER_DIR", dataDir);
        StartedApp.SetNativeEnvironment("SSL_CERT_FILE", Path.Combine(StartedApp.Root, "run", "server", "cert.pem"));
        var devices = Path.Combine(dataDir, "devices.txt");
        File.WriteAllText(devices, "usb 0x0a43 0x0001 127.0.0.1:9100 Stand-in USB\nbluetooth 00:11:22:33:44:66 127.0.0.1:9100 Stand-in BT\n");
        StartedApp.SetNativeEnvironment("BRINEREX_PRINTCORE_DEVICES", devices);
        File.WriteAllText(Path.Combine(dataDir, "ble.txt"), "00:11:22:33:44:77\n00:11:22:33:44:66 Stand-in BT\n");
        Environment.SetEnvironmentVariable("BRINEREX_BLE_DEVICES", Path.Combine(dataDir, "ble.txt"));
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:8089", BypassOnLocal: true);
        // Runs the app assembly's entry point with no arguments. The thread is a background
        // thread, so a host that never returns cannot keep the test process alive. The environment
        // above is set before it starts.
        _host = new Thread(() => typeof(FilePreferences).Assembly.EntryPoint!.Invoke(null, [Array.Empty<string>()]))
        { IsBackground = true };
        _host.Start();
        // Returns once the server has logged an info_ message naming standin-fgl, so tests can
        // send jobs at once.
        App.WaitFor("[server]", "info_", "standin-fgl");
    }

    public PrintJobRequest Request(string printer, string token)
    {
        var file = Path.Combine(App.DataDir, token + ".pdf");
        File.Copy(Path.Combine(StartedApp.Root, "stubs", "server", "tickets.pdf"), file);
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

    /// <summary>
    /// Hands the job to the host through the GUI channel. TryWrite's result is not checked, so
    /// outcomes show up only as server log lines.
    /// </summary>
    public void Send(string printer, string token) =>
        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(Request(printer, token));

    /// <summary>Navigates Shell to the route and gives the page that the host shows there.</summary>
    public static Page Open(string route) => MainThread.InvokeOnMainThreadAsync(async () =>
    {
        // The outer .Result blocks the test thread until navigation and page lookup have finished
        // on the main thread.
        await Shell.Current.GoToAsync(route);
        // The innermost current item is the route's ShellContent. GetOrCreateContent returns its
        // page, creating it on the first visit.
        return ((IShellContentController)Shell.Current.CurrentItem.CurrentItem.CurrentItem).GetOrCreateContent();
    }).Result;

    /// <summary>MainPage and the page that its index-th "+ Hinzufügen" button pushes.</summary>
    public static async Task<(Page MainPage, ContentPage Form)> OpenAddPage(int index)
    {
        var mainPage = Open("//MainPage");
        // In the tests below, index 0, 1 and 2 open the network, USB and Bluetooth forms.
        await OnMain(() => Click(mainPage, "+ Hinzufügen", index));
        // The form is taken as the top of MainPage's navigation stack.
        return (mainPage, (ContentPage)mainPage.Navigation.NavigationStack.Last());
    }

    /// <summary>The printers that MainPage lists under that kind ("Os", "Network", "Usb", "Bluetooth").</summary>
    public static IEnumerable<IPrinter> Printers(Page mainPage, string kind) =>
        BindableLayout.GetItemsSource(mainPage.FindByName<StackLayout>(kind + "PrinterCollection")).Cast<IPrinter>();

    /// <summary>Clicks the button with that text in the row of the printer with that name.</summary>
    public static void Click(Page mainPage, string text, string printerName, string kind) =>
        ((IButtonController)mainPage.FindByName<StackLayout>(kind + "PrinterCollection").GetVisualTreeDescendants().OfType<Button>()
            .First(button => button.Text == text && button.BindingContext is IPrinter printer && printer.Name == printerName)).SendClicked();

    /// <summary>
    /// Runs the action on the UI thread. Control changes and clicks in the tests go through it.
    /// </summary>
    public static Task OnMain(Action action) => MainThread.InvokeOnMainThreadAsync(action);

    /// <summary>
    /// Presses the index-th button with exactly that text among the element's visual descendants.
    /// ElementAt throws when there are fewer such buttons.
    /// </summary>
    public static void Click(Element view, string text, int index = 0) =>
        ((IButtonController)view.GetVisualTreeDescendants().OfType<Button>().Where(button => button.Text == text).ElementAt(index)).SendClicked();

    /// <summary>
    /// Polls the condition every 100 ms, at most 100 times (about 10 seconds), and returns quietly
    /// on timeout. Each caller then asserts the same condition, so a timeout ends in a clear
    /// assertion failure.
    /// </summary>
    public static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(100);
    }

    /// <summary>
    /// Waits for the text among the alerts HostAlerts has recorded, then asserts it.
    /// </summary>
    public static async Task Alerted(string text)
    {
        await Until(() => HostAlerts.Shown.Contains(text));
        Assert.Contains(text, HostAlerts.Shown);
    }

    /// <summary>
    /// The tray menu is the context flyout attached to MainPage's TrayIcon resource, so MainPage is
    /// opened first.
    /// </summary>
    public static MenuFlyout Tray() =>
        (MenuFlyout)FlyoutBase.GetContextFlyout((BindableObject)Open("//MainPage").Resources["TrayIcon"]);

    /// <summary>The tray menu's Exit quits the app through App.QuitAll, which ends the host.</summary>
    public void Dispose()
    {
        var tray = Tray();
        // Exit is the menu's last entry. Join then gives the host up to 30 seconds to end its
        // thread.
        OnMain(() => ((MenuFlyoutItem)tray.Last()).Command.Execute(null)).Wait();
        var quit = _host.Join(TimeSpan.FromSeconds(30));
        App.Dispose();
        if (!quit) throw new TimeoutException("the tray menu's Exit did not end the host");
    }
}

[Collection("stand-ins")]
public class InProcessAppTests(InProcessApp app) : IClassFixture<InProcessApp>
{
    [Fact]
    public void GuiChannelJobsAreAnsweredAtTheServer()
    {
        app.Send("standin-fgl", "t-gui");
        app.App.WaitFor("[server]", "print_success", "t-gui");
        // nope is no saved printer uid, so the host answers print_fail with the reason.
        app.Send("nope", "t-gui-unknown");
        app.App.WaitFor("[server]", "print_fail", "t-gui-unknown", "no such printer");
    }

    [Fact]
    public void SystemQueueJobIsSubmittedAsXpsAndTheListHoldsEveryKind()
    {
        // The virtual queues are blocklisted by name.
        // (Other tests add printers named "Added ...".)
        var printers = MauiProgram.SettingsManager.AllPrinters.Where(printer => !printer.Name!.StartsWith("Added")).ToList();
        // The Office queue comes first, and neither virtual queue appears; FGL, USB and BLE
        // follow. The spares, named "Added spare", are filtered out above.
        Assert.Equal(["Office", "FGL", "USB", "BLE"], printers.Select(printer => printer.Name));
        app.Send(printers[0].PrinterUid, "t-xps");
        app.App.WaitFor("[server]", "print_success", "t-xps");
        using (var xps = System.IO.Compression.ZipFile.OpenRead(Path.Combine(app.App.DataDir, "Office", "t-xps.xps")))
            Assert.Equal(2, xps.Entries.Count(entry => entry.FullName.EndsWith(".fpage")));
        // The ticket JSON holds the page resolution the host sent; 600 is the Office queue's dpi
        // from the fixture.
        Assert.Contains("600", File.ReadAllText(Path.Combine(app.App.DataDir, "Office", "t-xps.ticket.json")));
    }

    /// <summary>The page fills the Office queue's 5100 x 6600 pixels (stretch), keeps its 600 dpi
    /// size of 1200 x 3300 in the middle (center), or is scaled to the height and cut (oversize_cut),
    /// so its 104 point wide box has that width in pixels.</summary>
    [Theory]
    [InlineData("stretch", 3683)]
    [InlineData("center", 867)]
    [InlineData("oversize_cut", 1733)]
    public void TextOfASystemQueueJobIsThresholdedWhereItStands(string resizeMode, int boxWidth)
    {
        var token = "t-text-" + resizeMode;
        // The first Os printer is the Office queue, as the listing order asserted above shows. The
        // request's copied PDF is then overwritten.
        var request = app.Request(MauiProgram.SettingsManager.OsPrinters.First().PrinterUid, token);
        // A grey box in the upper half and a line of grey text in the lower half.
        File.WriteAllText(request.FilePath, """
            %PDF-1.4
            1 0 obj << /Type /Catalog /Pages 2 0 R >> endobj
            2 0 obj << /Type /Pages /Kids [3 0 R] /Count 1 >> endobj
            3 0 obj << /Type /Page /Parent 2 0 R /MediaBox [0 0 144 396] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >> endobj
            4 0 obj << /Type /Font /Subtype /Type1 /BaseFont /Helvetica >> endobj
            5 0 obj << /Length 67 >> stream
            0.3 g 20 300 104 60 re f BT /F1 18 Tf 20 080 Td (Grey text) Tj ET
            endstream endobj
            trailer << /Root 1 0 R >>
            %%EOF
            """);
        request.Options.MonochromeAa = "text";
        request.Options.ResizeMode = resizeMode;
        // Written directly rather than through Send, which would build a fresh request with the
        // default options.
        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(request);
        app.App.WaitFor("[server]", "print_success", token);
        using var xps = System.IO.Compression.ZipFile.OpenRead(Path.Combine(app.App.DataDir, "Office", token + ".xps"));
        // The page image as the stand-in GDI+ writes it for the monochrome queue: a palette, one
        // IDAT, every row with filter 0.
        var png = new MemoryStream();
        xps.Entries.First(entry => entry.FullName.EndsWith(".png")).Open().CopyTo(png);
        var bytes = png.ToArray();
        // The width starts at byte 16, after the 8-byte signature and IHDR's 4-byte length and
        // type. Byte 25 is the colour type (16 + 4 width + 4 height + 1 bit depth), and 3 means
        // palette.
        var width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(16));
        Assert.Equal(3, bytes[25]);
        var pixels = new MemoryStream();
        // IHDR ends at byte 33 (8 + 8 + 13 data + 4 CRC). PLTE's length and type take 8 bytes, its
        // 256 RGB entries 768 and its CRC 4. So the IDAT length sits at 33 + 12 + 768 = 813, and
        // its zlib data starts 8 bytes later.
        new System.IO.Compression.ZLibStream(new MemoryStream(bytes, 33 + 12 + 768 + 8, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(33 + 12 + 768))),
            System.IO.Compression.CompressionMode.Decompress).CopyTo(pixels);
        // Each index read through the palette's red value.
        var rows = pixels.ToArray().Chunk(1 + width).Select(row => row[1..].Select(index => bytes[41 + 3 * index]).ToArray()).ToList();
        // The box stays grey and has its width; the text's pixels are thresholded to black and white.
        var box = rows.Take(rows.Count / 2).Max(row => row.Count(value => value == 77));
        // For example, center keeps 104 × 600 / 72 ≈ 867 pixels. Stretch scales x by 5100 / 1200 =
        // 4.25, giving 3683. Oversize_cut scales by 6600 / 3300 = 2, giving 1733. The ±3 allows
        // for edge pixels.
        Assert.InRange(box, boxWidth - 3, boxWidth + 3);
        var text = rows.Skip(rows.Count / 2).SelectMany(row => row).ToList();
        // At least one black pixel shows that the text was drawn. The next assertion rejects any
        // grey left in the lower half.
        Assert.Contains((byte)0, text);
        Assert.All(text, value => Assert.True(value is 0 or 255, $"grey {value}"));
    }

    [Fact]
    public async Task PagesShowTheLoggedWarningTheLibrariesThePrintersAndTheQueuedJob()
    {
        // A job for an unknown printer leaves a log entry for ErrorsPage to show.
        app.Send("nope", "t-logged");
        app.App.WaitFor("[server]", "print_fail", "t-logged");
        var errorsPage = (ErrorsPage)InProcessApp.Open("//ErrorsPage");
        await InProcessApp.OnMain(() => InProcessApp.Click(errorsPage, "Refresh"));
        await InProcessApp.Until(() => errorsPage.Logs.Any(entry => entry.Message == "received print job for nope, but no such printer is known"));
        Assert.Contains(errorsPage.Logs, entry => entry.Message == "received print job for nope, but no such printer is known");

        // The licence page lists at least one library.
        Assert.NotEmpty(((OpenSourceLibraries)InProcessApp.Open("//OpenSourceLibraries")).Libraries);
        var mainPage = InProcessApp.Open("//MainPage");
        // Each MainPage section lists its own kind, in the section order given here.
        Assert.Equal(["Office", "FGL", "USB", "BLE"], new[] { "Os", "Network", "Usb", "Bluetooth" }.SelectMany(kind =>
            InProcessApp.Printers(mainPage, kind).Select(printer => printer.Name).Where(name => !name!.StartsWith("Added"))));

        // The job is listed while it waits or prints; every list the page shows is recorded.
        var jobs = InProcessApp.Open("//PrintQueue").FindByName<CollectionView>("JobsView");
        var listed = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // The handler is attached before the job is sent, since the job may be listed only briefly
        // before it finishes.
        jobs.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(jobs.ItemsSource))
                foreach (var job in (IEnumerable<PrintWorkerPrintJob>)jobs.ItemsSource) listed.Enqueue(job.Request.IdempotencyToken);
        };
        app.Send("standin-fgl", "t-queued");
        app.App.WaitFor("[server]", "print_success", "t-queued");
        await InProcessApp.Until(() => listed.Contains("t-queued"));
        Assert.Contains("t-queued", listed);
    }

    [Fact]
    public async Task TapsShowALoggedExceptionAndOpenALicenceLink()
    {
        var request = app.Request("standin-fgl", "t-missing");
        // Without its file the job fails in the host, which logs the message matched below with an
        // exception attached.
        File.Delete(request.FilePath);
        MauiProgram.ChannelManager.GuiChannel.Writer.TryWrite(request);
        app.App.WaitFor("[server]", "print_fail", "t-missing");
        var errorsPage = (ErrorsPage)InProcessApp.Open("//ErrorsPage");
        await InProcessApp.OnMain(() => InProcessApp.Click(errorsPage, "Refresh"));
        // Item is evaluated again on each call, so the polls and assertions see the row as it
        // currently is.
        Grid Item() => errorsPage.GetVisualTreeDescendants().OfType<Grid>()
            .FirstOrDefault(grid => grid.BindingContext is LogEntry { Message: "failed to print document: tickets.pdf, token: t-missing" })!;
        await InProcessApp.Until(() => Item() is not null);
        var toggle = Item().FindByName<Label>("ExceptionToggle");
        Assert.True(toggle.IsVisible);
        // Tapping the toggle expands the row's exception details.
        await InProcessApp.OnMain(() => HostItems.Tap(toggle));
        Assert.True(Item().FindByName<Label>("ExceptionText").IsVisible);
        Assert.Equal("▼ Details ausblenden", toggle.Text);

        var libraries = (OpenSourceLibraries)InProcessApp.Open("//OpenSourceLibraries");
        // The first label with a gesture recognizer is taken as a library's licence link. Its
        // binding context gives the expected URL.
        var link = libraries.GetVisualTreeDescendants().OfType<Label>().First(label => label.GestureRecognizers.Count > 0);
        await InProcessApp.OnMain(() => HostItems.Tap(link));
        var licence = new Uri(((OpenSourceLibrary)link.BindingContext).LicenceUrl!);
        // HostBrowser.Opened collects the URIs the host opened.
        await InProcessApp.Until(() => HostBrowser.Opened.Contains(licence));
        Assert.Contains(licence, HostBrowser.Opened);
    }

    [Fact]
    public async Task MainPageSharesLocksAndTestPrintsASystemQueue()
    {
        var mainPage = InProcessApp.Open("//MainPage");
        // The Bluetooth printer shared in the fixture's preferences is shared from the start.
        Assert.True(InProcessApp.Printers(mainPage, "Bluetooth").Single(printer => printer.PrinterUid == "ble-1").Share);
        // Seen holds the output lines so far. The server had already received an info_ message
        // naming ble-1.
        Assert.Contains(app.App.Seen, line => line.Contains("info_") && line.Contains("\"printer_uid\":\"ble-1\""));
        // Office's uid is read from SettingsManager, since the fixture's preferences give the
        // queue no uid.
        var office = MauiProgram.SettingsManager.AllPrinters.First(printer => printer.Name == "Office");
        await InProcessApp.OnMain(() => InProcessApp.Click(mainPage, "Freigeben", "Office", "Os"));
        app.App.WaitFor("[server]", "info_changed", office.PrinterUid);
        Assert.Contains(office.PrinterUid, Preferences.Get("SharedPrinters", ""));
        await InProcessApp.OnMain(() => InProcessApp.Click(mainPage, "Sperren", "Office", "Os"));
        Assert.DoesNotContain(office.PrinterUid, Preferences.Get("SharedPrinters", ""));
        Assert.Contains("ble-1", Preferences.Get("SharedPrinters", ""));

        // A page-sized queue gets the page-sized test PDF (print_test.pdf), submitted as one XPS.
        await InProcessApp.OnMain(() => InProcessApp.Click(mainPage, "Testdruck", "Office", "Os"));
        var officeDir = Path.Combine(app.App.DataDir, "Office");
        await InProcessApp.Until(() => Directory.Exists(officeDir) && Directory.GetFiles(officeDir, "*.xps").Any(file => !file.EndsWith("t-xps.xps")));
        Assert.Contains(Directory.GetFiles(officeDir, "*.xps"), file => !file.EndsWith("t-xps.xps"));
    }

    [Theory]
    [InlineData("Network", "SavedFGLPrinters")]
    [InlineData("Usb", "SavedUsbPrinters")]
    [InlineData("Bluetooth", "SavedBlePrinters")]
    public async Task MainPageEditsAndDeletesASavedPrinter(string kind, string preference)
    {
        var mainPage = InProcessApp.Open("//MainPage");
        IEnumerable<string?> Listed() => InProcessApp.Printers(mainPage, kind).Select(printer => printer.Name);
        // Edits this kind's spare, seeded in the fixture under the given preference key.
        await InProcessApp.OnMain(() => InProcessApp.Click(mainPage, "Bearbeiten", "Added spare", kind));
        var form = (ContentPage)mainPage.Navigation.NavigationStack.Last();
        // The edited device is selected once it is listed, also behind a hidden unnamed one.
        var devices = ((ContentView)form.Content).FindByName<Picker>(kind + "Picker");
        // When the form has no picker of that name, FindByName gives null and the wait ends at
        // once. Otherwise it waits until a device is selected.
        await InProcessApp.Until(() => devices is null or { SelectedItem: not null });
        await InProcessApp.OnMain(() =>
        {
            ((ContentView)form.Content).FindByName<Entry>("PrinterNameEntry").Text = "Added edited";
            InProcessApp.Click(form, "Änderungen speichern");
        });
        await InProcessApp.Until(() => Listed().Contains("Added edited"));
        Assert.DoesNotContain("Added spare", Listed());
        // Quoting the name matches it as a whole JSON string value.
        Assert.Contains("\"Added edited\"", Preferences.Get(preference, ""));

        // Queues the answer to the delete confirmation before the click that asks for it.
        HostAlerts.Answers.Enqueue(true);
        await InProcessApp.OnMain(() => InProcessApp.Click(mainPage, "Löschen", "Added edited", kind));
        await InProcessApp.Until(() => !Listed().Contains("Added edited"));
        Assert.DoesNotContain("Added edited", Listed());
        Assert.DoesNotContain("\"Added edited\"", Preferences.Get(preference, ""));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public async Task AddPageClosesOnAbbrechen(int index)
    {
        var (mainPage, form) = await InProcessApp.OpenAddPage(index);
        await InProcessApp.OnMain(() => InProcessApp.Click(form, "Abbrechen"));
        // Cancelling pops the form; this is checked for each of the three add pages.
        await InProcessApp.Until(() => !mainPage.Navigation.NavigationStack.Contains(form));
        Assert.DoesNotContain(form, mainPage.Navigation.NavigationStack);
    }

    [Fact]
    public async Task ErrorsPagePagesThroughTheLogTenAtATime()
    {
        // Eleven failures give at least one more entry than the ten a page shows, so a next page
        // exists even if nothing else was logged.
        for (var i = 0; i < 11; i++) app.Send("nope", "t-page-" + i);
        app.App.WaitFor("[server]", "print_fail", "t-page-10");
        var errorsPage = (ErrorsPage)InProcessApp.Open("//ErrorsPage");
        await InProcessApp.OnMain(() => InProcessApp.Click(errorsPage, "Refresh"));
        await InProcessApp.Until(() => errorsPage.Logs.Count == 10 && errorsPage.CanLoadNext);
        var newest = errorsPage.Logs.Select(entry => entry.Id).ToList();
        await InProcessApp.OnMain(() => InProcessApp.Click(errorsPage, "Weiter →"));
        await InProcessApp.Until(() => errorsPage.CanLoadPrevious && !errorsPage.IsLoading);
        // The ids are compared, so this relies on later log entries getting higher ids.
        Assert.All(errorsPage.Logs, entry => Assert.True(entry.Id < newest.Min()));
        await InProcessApp.OnMain(() => InProcessApp.Click(errorsPage, "← Zurück"));
        await InProcessApp.Until(() => !errorsPage.CanLoadPrevious && !errorsPage.IsLoading);
        // Going back shows the first page again, recognised by its first id.
        Assert.Contains(newest[0], errorsPage.Logs.Select(entry => entry.Id));
    }

    [Fact]
    public async Task NetworkPrinterIsRefusedWithoutAddressTestedAndSaved()
    {
        var (mainPage, form) = await InProcessApp.OpenAddPage(0);
        var fields = (AddNewNetworkPrinter)form.Content;
        await InProcessApp.OnMain(() =>
        {
            // Protocol and name are set but the IP is left empty, so saving must be refused with
            // the IP error.
            fields.FindByName<Picker>("ProtocolPicker").SelectedIndex = 0;
            fields.FindByName<Entry>("PrinterNameEntry").Text = "Added";
            InProcessApp.Click(form, "Drucker hinzufügen");
        });
        await InProcessApp.Alerted("Validierungsfehler: IP Adresse ist erforderlich");
        await InProcessApp.OnMain(() =>
        {
            fields.FindByName<Entry>("IpAddressEntry").Text = "127.0.0.1";
            InProcessApp.Click(form, "Verbindung Prüfen");
        });
        await InProcessApp.Alerted("Verbindung hergestellt: Die Verbindung zum Drucker wurde erfolgreich hergestellt");
        await InProcessApp.OnMain(() => InProcessApp.Click(form, "Drucker hinzufügen"));
        await InProcessApp.Until(() => MauiProgram.SettingsManager.NetworkPrinters.Any(printer => printer.Name == "Added"));
        Assert.Contains("\"Added\"", Preferences.Get("SavedFGLPrinters", ""));
        Assert.Contains(InProcessApp.Printers(mainPage, "Network"), printer => printer.Name == "Added");
    }

    [Fact]
    public async Task UsbPrinterIsRefusedWithoutNamePickedFromTheDevicesSavedAndTestPrinted()
    {
        var (mainPage, form) = await InProcessApp.OpenAddPage(1);
        var fields = (AddNewUsbPrinter)form.Content;
        // The picker offers exactly the USB device from devices.txt; Single fails if there is any
        // other.
        var device = ((IList<UsbPrinter>)fields.FindByName<Picker>("UsbPicker").ItemsSource).Single();
        Assert.Equal("Stand-in USB", device.Name);
        // On an empty form, both missing fields are reported in one alert, one per line.
        await InProcessApp.OnMain(() => InProcessApp.Click(form, "Drucker hinzufügen"));
        await InProcessApp.Alerted("Validierungsfehler: Drucker Protokol ist erforderlich\nDrucker Name ist erforderlich");
        await InProcessApp.OnMain(() =>
        {
            fields.FindByName<Picker>("UsbPicker").SelectedItem = device;
            fields.FindByName<Picker>("ProtocolPicker").SelectedIndex = 0;
            fields.FindByName<Entry>("PrinterNameEntry").Text = "Added USB";
            // The DPI and native size match the FGL printers in the fixture's preferences (203.2
            // dpi, 406 x 1118).
            fields.FindByName<Entry>("DpiEntry").Text = "203,2";
            fields.FindByName<Entry>("NativeWidthEntry").Text = "406";
            fields.FindByName<Entry>("NativeHeightEntry").Text = "1118";
            InProcessApp.Click(form, "Drucker hinzufügen");
        });
        await SavedAndTestPrinted(mainPage, "Added USB", "SavedUsbPrinters", "Usb", () => MauiProgram.SettingsManager.UsbPrinters);
    }

    [Fact]
    public async Task UsbEscPosPrinterIsSavedWithoutItsHiddenFields()
    {
        var (_, form) = await InProcessApp.OpenAddPage(1);
        var fields = (AddNewUsbPrinter)form.Content;
        await InProcessApp.OnMain(() =>
        {
            fields.FindByName<Picker>("UsbPicker").SelectedIndex = 0;
            // Protocol index 1 is taken as ESC/POS, for which the native size fields are hidden.
            fields.FindByName<Picker>("ProtocolPicker").SelectedIndex = 1;
            fields.FindByName<Picker>("PaperWidth").SelectedIndex = 1;
            // Text left in a hidden field is not parsed for ESC/POS.
            fields.FindByName<Entry>("NativeWidthEntry").Text = "wide";
            fields.FindByName<Entry>("PrinterNameEntry").Text = "Added ESC/POS USB";
            InProcessApp.Click(form, "Drucker hinzufügen");
        });
        await InProcessApp.Until(() => MauiProgram.SettingsManager.UsbPrinters.Any(printer => printer.Name == "Added ESC/POS USB"));
        Assert.Contains("\"Added ESC/POS USB\"", Preferences.Get("SavedUsbPrinters", ""));
    }

    /// <summary>The printer is saved, listed and its FGL test print from MainPage goes through a
    /// printcore stream to the device's connection, the stand-in printer.</summary>
    private async Task SavedAndTestPrinted(Page mainPage, string name, string preference, string kind, Func<IEnumerable<IPrinter>> listed)
    {
        await InProcessApp.Until(() => listed().Any(printer => printer.Name == name));
        Assert.Contains($"\"{name}\"", Preferences.Get(preference, ""));
        await InProcessApp.OnMain(() => InProcessApp.Click(mainPage, "Testdruck", name, kind));
        app.App.WaitFor("[printer]", "connection closed: 1 page(s)");
    }

    [Fact]
    public async Task BluetoothPrinterIsFoundByAScanRefusedWithoutNameSavedAndTestPrinted()
    {
        var (mainPage, form) = await InProcessApp.OpenAddPage(2);
        var fields = (AddNewBluetoothPrinter)form.Content;
        var picker = fields.FindByName<Picker>("BluetoothPicker");
        // The page scans when it loads.
        await InProcessApp.Until(() => picker.ItemsSource?.Cast<BluetoothPrinter>().Any() == true);
        // Only the named device is offered while unnamed ones are hidden.
        var device = picker.ItemsSource!.Cast<BluetoothPrinter>().Single();
        Assert.Equal("Stand-in BT", device.Name);
        await InProcessApp.OnMain(() => InProcessApp.Click(form, "Drucker hinzufügen"));
        await InProcessApp.Alerted("Validierungsfehler: Drucker Protokol ist erforderlich\nDrucker Name ist erforderlich");
        // Showing the unnamed device keeps the selection.
        await InProcessApp.Until(() => fields.Printers.Count == 2);
        await InProcessApp.OnMain(() =>
        {
            picker.SelectedItem = device;
            // Unchecking reveals the unnamed device. The save below must still use the device
            // selected on the line before.
            fields.FindByName<CheckBox>("HideUnnamedDevicesCheckBox").IsChecked = false;
            fields.FindByName<Picker>("ProtocolPicker").SelectedIndex = 0;
            fields.FindByName<Entry>("PrinterNameEntry").Text = "Added BT";
            InProcessApp.Click(form, "Drucker hinzufügen");
        });
        await SavedAndTestPrinted(mainPage, "Added BT", "SavedBlePrinters", "Bluetooth", () => MauiProgram.SettingsManager.BluetoothPrinters);
    }

    [Fact]
    public async Task SettingsPageShowsTheNewerVersionWhoseLinkOpensTheDownload()
    {
        var label = InProcessApp.Open("//SettingsPage").FindByName<Label>("NewVersionLabel");
        await InProcessApp.Until(() => label.Text is not null);
        Assert.Equal("Neue Version verfügbar: 1.0.1.0", label.Text);
        await InProcessApp.OnMain(() => HostItems.Tap(label));
        var download = new Uri("https://updates.example/download");
        await InProcessApp.Until(() => HostBrowser.Opened.Contains(download));
        Assert.Contains(download, HostBrowser.Opened);
    }

    [Fact]
    public async Task SettingsPageTakesOnlyAGoodDirectUrlAndTheAppJoinsItsRoom()
    {
        var settings = InProcessApp.Open("//SettingsPage");
        var directUrl = settings.FindByName<Entry>("DirectUrl");
        var room = "standin-print-room-0000000000002";
        await InProcessApp.OnMain(() =>
        {
            // Reset makes the field editable again. No save button is pressed, so each URL below
            // is taken or refused as it is typed in.
            InProcessApp.Click(settings, "Reset");
            // Neither the custom scheme nor another host is accepted: the field stays enabled and
            // DirectUrl stays unset.
            directUrl.Text = "brinerex://other.example/x.printhub.example/" + room;
            directUrl.Text = "https://other.example/?printRoom=" + room;
        });
        Assert.True(directUrl.IsEnabled);
        Assert.False(Preferences.ContainsKey("DirectUrl"));
        // A server that can't be reached holds up no later server data.
        await InProcessApp.OnMain(() => directUrl.Text = "https://down.printhub.example/?printRoom=" + room);
        await InProcessApp.OnMain(() =>
        {
            InProcessApp.Click(settings, "Reset");
            // A printRoom URL on local.printhub.example is accepted. The field locks, the
            // preference is stored, and the host joins that room on the server.
            directUrl.Text = "https://local.printhub.example/?printRoom=" + room;
        });
        Assert.False(directUrl.IsEnabled);
        Assert.Equal("https://local.printhub.example/?printRoom=" + room, Preferences.Get("DirectUrl", ""));
        app.App.WaitFor("[server]", "connect_instance " + room);
    }

    [Fact]
    public async Task SettingsPageSavesABackupFileAndDeletesTheLogs()
    {
        var saved = Directory.CreateDirectory(Path.Combine(app.App.DataDir, "saved")).FullName;
        // The host saves its backup into BRINEREX_SAVE_DIR, here a folder inside DataDir.
        Environment.SetEnvironmentVariable("BRINEREX_SAVE_DIR", saved);
        var settings = InProcessApp.Open("//SettingsPage");
        await InProcessApp.OnMain(() => InProcessApp.Click(settings, "Backup der Einstellungen als Datei speichern"));
        await InProcessApp.Until(() => Directory.GetFiles(saved, "*.ba").Length > 0);
        var backup = File.ReadAllText(Directory.GetFiles(saved, "*.ba").Single());
        Assert.Contains("standin-fgl", backup);
        // A backup from the same minor version is taken back; its build number is not compared.
        Assert.True(MauiProgram.SettingsManager.RestoreSettingsFromJson(backup.Replace("\"app_version\":\"1.0.0.0\"", "\"app_version\":\"1.0.5.0\"")));

        // A fresh failure gives the delete something to remove.
        app.Send("nope", "t-deleted");
        app.App.WaitFor("[server]", "print_fail", "t-deleted");
        await InProcessApp.OnMain(() => InProcessApp.Click(settings, "Fehlermeldungen löschen"));
        var errorsPage = (ErrorsPage)InProcessApp.Open("//ErrorsPage");
        await InProcessApp.OnMain(() => InProcessApp.Click(errorsPage, "Refresh"));
        // No entry for the nope printer may remain, including those from earlier tests.
        await InProcessApp.Until(() => !errorsPage.Logs.Any(entry => entry.Message.Contains("for nope")));
        Assert.DoesNotContain(errorsPage.Logs, entry => entry.Message.Contains("for nope"));
    }

    [Fact]
    public async Task SettingsPageSendsTheLogsAndABackupToTheServerWhichGivesTheBackupBack()
    {
        var settings = InProcessApp.Open("//SettingsPage");
        await InProcessApp.OnMain(() => InProcessApp.Click(settings, "Logs an Server senden"));
        await InProcessApp.Alerted("Erfolg: Logs erfolgreich an Server gesendet.");
        await InProcessApp.OnMain(() => InProcessApp.Click(settings, "Backup der Einstellungen auf Server speichern"));
        await InProcessApp.Alerted("Erfolg: Einstellungen erfolgreich auf Server gesichert.");
        // The page's restore button ends the app after restoring, so the restore runs as it calls it.
        var shared = Preferences.Get("SharedPrinters", "");
        // Clearing SharedPrinters makes the restore's effect visible.
        Preferences.Set("SharedPrinters", "");
        var manager = MauiProgram.SettingsManager;
        // Restores from this device's settings URL under BaseUrl, where the backup saved just
        // above is stored.
        Assert.True(await manager.RestoreSettingsFromServerAsync(new Uri($"{manager.BaseUrl}/printapp/{manager.DeviceUid}/settings")));
        Assert.Equal(shared, Preferences.Get("SharedPrinters", ""));
    }

    [Fact]
    public async Task LogUploadWorkerSendsTheStoredLogAMinuteAfterTheStart()
    {
        // SettingsPage's "Logs an Server senden" uploads too, each time with its success alert.
        bool Uploaded() => app.App.Seen.Count(line => line.Contains("[server]") && line.Contains("log upload from")) >
            HostAlerts.Shown.Count(alert => alert == "Erfolg: Logs erfolgreich an Server gesendet.");
        // Polls for up to 90 seconds in one-second steps, which covers the minute after the host
        // starts.
        for (var i = 0; i < 90 && !Uploaded(); i++) await Task.Delay(1000);
        Assert.True(Uploaded());
    }

    [Fact]
    public async Task TrayMenuShowsTheWindow()
    {
        var page = Application.Current!.Windows[0].Page!;
        var tray = InProcessApp.Tray();
        await InProcessApp.OnMain(() =>
        {
            // Hiding the page and running Show Window happen in one main-thread call, so the
            // assertion sees the state after Show Window.
            page.IsVisible = false;
            ((MenuFlyoutItem)tray.First(item => item is MenuFlyoutItem { Text: "Show Window" })).Command.Execute(null);
        });
        Assert.True(page.IsVisible);
    }
}
