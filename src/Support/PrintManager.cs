/*
 * Routes a PDF print job to one of three output paths and lists the printers those paths can
 * reach. Installed system print queues are enumerated through System.Printing, while USB,
 * Bluetooth and network printers come from JSON lists kept in app preferences. For a system queue,
 * each PDF page is rendered with PDFium into a bitmap and can be thresholded to pure black and
 * white inside text boxes. The pages are packed as PNG images into an XPS archive beside the PDF,
 * which is submitted together with a print ticket. Printers using fgl get one stream of raster
 * column commands per page, with a status polling loop after each page that raises paper and jam
 * warnings and enforces a timeout. Printers using escpos hand the raw PDF bytes to the printcore
 * native library.
 */
using System.Collections.Immutable;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using System.Globalization;
using System.IO.Compression;
using System.Printing;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CommunityToolkit.HighPerformance;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;
using PDFiumCore;
using BrineRex.BOCA;
using BrineRex.ChannelData;
using uniffi.printcore;

namespace BrineRex.Support;

public partial class PrintManager {
    // printing mode without smoothing of text, images and paths
    private const int RenderFlags = 0x7800;

    /// <summary>
    /// Logger received in the constructor; all info, warning and error messages of this class,
    /// including caught exceptions, go through it.
    /// </summary>
    private ISqliteLogger _logger;

    public PrintManager(ISqliteLogger logger) {
        _logger = logger;
    }

    /// <summary>
    /// Filters out virtual printers by display name, ignoring case. Any name containing "onenote"
    /// or "to pdf" is rejected, while "fax" is rejected only as the whole name, so "Fax" is dropped
    /// but "Office Fax" is kept. Each rejected name is logged, and the caller skips it.
    /// </summary>
    private bool IsPrinterBlocklistedByName(string name) {
        if (name.Contains("onenote", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("fax", StringComparison.OrdinalIgnoreCase)) {
            _logger.LogInfo($"ignoring blocklisted printer: {name}");
            return true;
        }

        if (name.Contains("to pdf", StringComparison.OrdinalIgnoreCase)) {
            _logger.LogInfo($"ignoring blocklisted printer: {name}");
            return true;
        }

        return false;
    }

    /// <summary>
    /// Queue enumeration uses blocking System.Printing calls, so it is moved to the thread pool.
    /// The result is the list GetAvailablePrintersWindows builds, or an empty list if that method
    /// caught an exception.
    /// </summary>
    public async Task<ImmutableList<IPrinter>> GetAvailablePrintersOsAsync() {
        return await Task.Run(GetAvailablePrintersWindows);
    }

    /// <summary>
    /// Derives a printer id from the queue name combined with the device model and device name, so
    /// the same queue name on two machines yields different ids. The MD5 digest is written as
    /// lowercase hex with two characters per byte, giving a 32-character string.
    /// </summary>
    public static string GetPrinterUid(string fullName) {
        string deviceId = $"{fullName} - {DeviceInfo.Model} - {DeviceInfo.Name}";
        return string.Concat(MD5.HashData(Encoding.UTF8.GetBytes(deviceId)).Select(x => x.ToString("x2", CultureInfo.InvariantCulture)));
    }

    /// <summary>
    /// Reads saved USB printers from the "SavedUsbPrinters" preference as JSON, using the shared
    /// serializer options that restore the driver factory objects. A missing key parses the default
    /// "[]" to an empty list, and a JSON null also falls back to empty. The method contains no
    /// await, so it completes synchronously.
    /// </summary>
    public async Task<ImmutableList<IPrinter>> GetAvailableUsbPrintersAsync() {
        var savedPrinters = JsonSerializer.Deserialize<List<UsbPrinter>>(
            Preferences.Get("SavedUsbPrinters", "[]"),
            DriverFactoryConverter.GetSerializerOptions()
        ) ?? new List<UsbPrinter>();

        return ImmutableList.Create<IPrinter>([.. savedPrinters]);
    }

    /// <summary>
    /// Same pattern as the USB list, under the "SavedBlePrinters" key. A missing key or a JSON null
    /// gives an empty list.
    /// </summary>
    public async Task<ImmutableList<IPrinter>> GetAvailableBlePrintersAsync() {
        var savedPrinters = JsonSerializer.Deserialize<List<BluetoothPrinter>>(
            Preferences.Get("SavedBlePrinters", "[]"),
            DriverFactoryConverter.GetSerializerOptions()
        ) ?? new List<BluetoothPrinter>();

        return ImmutableList.Create<IPrinter>([.. savedPrinters]);
    }

    /// <summary>
    /// Network printers are stored under the "SavedFGLPrinters" key. Entries saved without a
    /// protocol are treated as fgl here, in memory only; the preference itself is not rewritten.
    /// </summary>
    public async Task<ImmutableList<IPrinter>> GetAvailableNetworkPrintersAsync() {
        var savedPrinters = JsonSerializer.Deserialize<List<NetworkPrinter>>(
            Preferences.Get("SavedFGLPrinters", "[]"),
            DriverFactoryConverter.GetSerializerOptions()
        ) ?? [];

        // Update any printers with null protocol to default to "fgl"
        foreach (var printer in savedPrinters.Where(printer => printer.PrinterProtocol == null)) {
            printer.PrinterProtocol = "fgl";
        }

        return ImmutableList.Create<IPrinter>([.. savedPrinters]);
    }

    /// <summary>
    /// Chooses the transport by printer type and protocol string. Windows queues go to the XPS path
    /// whatever their settings. Network, USB and Bluetooth printers go to the fgl path for "fgl"
    /// and to the printcore path for "escpos". The comparison is exact and case-sensitive, so
    /// "FGL", or a null protocol on a USB or Bluetooth printer, falls through to the logged
    /// NotImplementedException. Only the fgl path uses the two callbacks.
    /// </summary>
    public async Task<IPrintJobInfo> PrintDocumentAsync(
        IPrinter printer,
        PrintJobRequest printJob,
        Action<PrintJobRequest, int> pageProgressCallback,
        Action<PrintJobWarning> printWarningCallback
    ) {
        if (printer is WindowsPrinter windowsPrinter) {
            return PrintDocumentWindows(windowsPrinter, printJob);
        } else if (printer is NetworkPrinter networkPrinter && networkPrinter.PrinterProtocol == "fgl") {
            return await PrintDocumentFglAsync(networkPrinter, printJob, pageProgressCallback, printWarningCallback);
        } else if (printer is NetworkPrinter escPosNetworkPrinter && escPosNetworkPrinter.PrinterProtocol == "escpos") {
            return PrintDocumentEscPos(escPosNetworkPrinter, printJob);
        } else if (printer is UsbPrinter usbPrinter && usbPrinter.PrinterProtocol == "fgl") {
            return await PrintDocumentFglAsync(usbPrinter, printJob, pageProgressCallback, printWarningCallback);
        } else if (printer is UsbPrinter escPosUsbPrinter && escPosUsbPrinter.PrinterProtocol == "escpos") {
            return PrintDocumentEscPos(escPosUsbPrinter, printJob);
        } else if (printer is BluetoothPrinter bluetoothPrinter && bluetoothPrinter.PrinterProtocol == "fgl") {
            return await PrintDocumentFglAsync(bluetoothPrinter, printJob, pageProgressCallback, printWarningCallback);
        } else if (printer is BluetoothPrinter escPosBluetoothPrinter && escPosBluetoothPrinter.PrinterProtocol == "escpos") {
            return PrintDocumentEscPos(escPosBluetoothPrinter, printJob);
        }

        _logger.LogCritical($"printing is not supported for {printer.GetType().Name}");
        throw new NotImplementedException();
    }

    /// <summary>
    /// Sends the unmodified PDF bytes to the native printcore library, which renders and transmits
    /// them itself using the printer's native pixel size and offsets. A PrinterErrorFfi thrown by
    /// PrintPdf becomes a failed job carrying the library's message. Other exceptions, such as a
    /// missing file in ReadAllBytes, propagate to the caller.
    /// </summary>
    private PrintJobInfo PrintDocumentEscPos<T>(T printer, PrintJobRequest printJob) where T : IDriverFactoryProvider, INativePixelPrinter {
        // Each case reads the whole PDF into memory and builds driver options for its connection
        // type: IP address and port, USB vendor and product ids, or a Bluetooth address. The print
        // options are built identically in all three cases.
        switch (printer.DriverFactory) {
            case TcpDriverFactory networkDriverFactory: {
                var pdf = File.ReadAllBytes(printJob.FilePath);
                var driverOptions = PrintcoreMethods.ConstructDriverOptionsIp(
                    networkDriverFactory.IpAddress,
                    networkDriverFactory.Port,
                    PrinterProtocol.EscPos
                );
                var printOptions = PrintcoreMethods.ConstructPrintOptionsNative(
                    printer.NativeWidth,
                    printer.NativeHeight,
                    printer.OffsetX,
                    printer.OffsetY
                );
                try {
                    PrintcoreMethods.PrintPdf(driverOptions, pdf, printOptions);
                } catch (PrinterErrorFfi e) {
                    return new PrintJobInfo { Failed = true, FailedReason = e.Message };
                }

                return new PrintJobInfo { Failed = false };
            }

            case PrintCoreDriverFactoryUsb usbDriverFactory: {
                var pdf = File.ReadAllBytes(printJob.FilePath);
                var driverOptions = PrintcoreMethods.ConstructDriverOptionsUsb(
                    usbDriverFactory.UsbVendorId,
                    usbDriverFactory.UsbProductId,
                    PrinterProtocol.EscPos
                );
                var printOptions = PrintcoreMethods.ConstructPrintOptionsNative(
                    printer.NativeWidth,
                    printer.NativeHeight,
                    printer.OffsetX,
                    printer.OffsetY
                );
                try {
                    PrintcoreMethods.PrintPdf(driverOptions, pdf, printOptions);
                } catch (PrinterErrorFfi e) {
                    return new PrintJobInfo { Failed = true, FailedReason = e.Message };
                }

                return new PrintJobInfo { Failed = false };
            }

            case PrintCoreDriverFactoryBluetooth bluetoothDriverFactory: {
                var pdf = File.ReadAllBytes(printJob.FilePath);
                var printOptions = PrintcoreMethods.ConstructPrintOptionsNative(
                    printer.NativeWidth,
                    printer.NativeHeight,
                    printer.OffsetX,
                    printer.OffsetY
                );
                // For Bluetooth the driver options are built inside the try, so a PrinterErrorFfi
                // raised while constructing them is also reported as a failed job instead of being
                // thrown.
                try {
                    var driverOptions = PrintcoreMethods.ConstructDriverOptionsBluetooth(
                        bluetoothDriverFactory.BluetoothAddress,
                        PrinterProtocol.EscPos
                    );
                    PrintcoreMethods.PrintPdf(driverOptions, pdf, printOptions);
                } catch (PrinterErrorFfi e) {
                    return new PrintJobInfo { Failed = true, FailedReason = e.Message };
                }

                return new PrintJobInfo { Failed = false };
            }

            // Any other factory type is not handled by printcore and ends the call with an
            // exception after a critical log entry.
            default: {
                _logger.LogCritical($"escpos printing is not supported for this driver");
                throw new NotImplementedException();
            }
        }
    }

    /// <summary>
    /// Drives the fgl protocol over a driver created by the printer's factory. All pages are first
    /// converted to byte blocks. Then the printer is polled until it reports ready, and each page
    /// is written, with a wait for a ready or acknowledgement status before the next page.
    /// Timeouts, empty replies and rejected data end the job as failed. Any exception is logged and
    /// turned into a failed result, so the method does not throw.
    /// </summary>
    private async Task<PrintJobInfo> PrintDocumentFglAsync<T>(
        T printer,
        PrintJobRequest printJob,
        Action<PrintJobRequest, int> pageProgressCallback,
        Action<PrintJobWarning> printWarningCallback
    ) where T : IDriverFactoryProvider, INativePixelPrinter {
        try {
            var sw = Stopwatch.StartNew();
            // Rendering happens before the driver is opened, so a PDF that cannot be loaded fails
            // without touching the printer connection.
            var fglPages = GetFglPrintCommands(printer, printJob);
            sw.Stop();
            _logger.LogInfo($"translated pdf to fgl byte pages in {sw.ElapsedMilliseconds} ms");
            // The driver is disposed when the method leaves, whether through success, a failure
            // return or a caught exception.
            using var driver = await printer.DriverFactory.CreateAsync();

            // One 60 second budget covers the readiness check and is restarted for each page. The
            // 10 second tokens below only bound a single read.
            var timeout = TimeSpan.FromSeconds(60);
            var stopwatch = Stopwatch.StartNew();

            // status char emitted while querying status
            byte lastStatus = (byte)BocaStatus.Busy;

            // Before any data is sent, status queries repeat until a reply ends in a ready byte.
            // Only the last byte of each reply counts here, so a reply holding several status
            // bytes is judged by its final one.
            while (!lastStatus.IsReady()) {
                if (stopwatch.Elapsed >= timeout) {
                    var msg = $"Printer status check timeout after {timeout.TotalSeconds} seconds. Last status: 0x{lastStatus:X2}";
                    _logger.LogWarning(msg);
                    return new PrintJobInfo { Failed = true, FailedReason = msg };
                }

                driver.Write("<S1>"u8.ToArray());

                // The token limits this single read to 10 seconds. A read that returns no bytes is
                // treated as lost contact and fails the job immediately.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var response = await driver.ReadAsync(64, cts.Token);
                if (response.Length == 0) {
                    _logger.LogWarning("no status response from fgl printer");
                    return new PrintJobInfo { Failed = true, FailedReason = "no status response from fgl printer" };
                }

                lastStatus = response[^1];
            }

            stopwatch.Stop();

            var printProgress = printJob.Options.PageProgress;
            var pageNumber = 1;
            foreach (var page in fglPages) {
                // Each page gets its own 60 second window, starting when its data is written.
                stopwatch.Restart();
                driver.Write(page);

                // after sending a command page, the first query only returns partial statuses
                // because the printer did not yet read the command. prime with a non-query.
                var skipQueryStatuses = true;
                // Warnings are collected per page, so each kind of warning is reported at most
                // once per page even if the printer repeats it in every reply.
                var warnings = new List<PrintJobWarning>();
                // The seed is reset so that this page's wait starts fresh instead of inheriting
                // the status that ended the previous wait loop.
                lastStatus = (byte)BocaStatus.Busy;

                while (!lastStatus.IsReady()) {
                    if (stopwatch.Elapsed >= timeout) {
                        var msg = $"Printer status check timeout after {timeout.TotalSeconds} seconds. Last status: 0x{lastStatus:X2}";
                        _logger.LogWarning(msg);
                        return new PrintJobInfo { Failed = true, FailedReason = msg };
                    }

                    // On the first pass, the read collects whatever the printer sends after taking
                    // the page. Every later pass sends a new <S1> query before reading.
                    if (skipQueryStatuses) {
                        skipQueryStatuses = false;
                    } else {
                        // request new status
                        driver.Write("<S1>"u8.ToArray());
                    }

                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    var response = await driver.ReadAsync(64, cts.Token);

                    if (response.Length == 0) {
                        _logger.LogWarning("no status response from fgl printer");
                        return new PrintJobInfo { Failed = true, FailedReason = "no status response from fgl printer" };
                    }

                    // A one-byte reply becomes the current status directly. Longer replies are
                    // first scanned as a whole for paper, jam and acknowledgement bytes, and only
                    // then does their last byte become the current status.
                    if (response.Length == 1) {
                        lastStatus = response[0];
                    } else {
                        // multiple statuses in a single response message
                        // While any byte reports no paper, the warning is raised once per page and
                        // the stopwatch restarts so the 60 second timeout cannot fire. The loop
                        // then waits one second before the next query, so a printer that stays out
                        // of paper keeps the job waiting for as long as it reports that state.
                        if (response.Any(x => x.IsOutOfPaper())) {
                            if (warnings.All(x => x.Message != "out of paper")) {
                                var outOfPaperWarning = new PrintJobWarning {
                                    Severity = "warning",
                                    Message = "out of paper",
                                    Paused = true,
                                    PausedAutomaticResume = true,
                                    SenderUid = printJob.SenderUid,
                                    ReceiverUid = printJob.ReceiverUid,
                                    PrinterUid = printJob.PrinterUid,
                                    FileName = printJob.FileName,
                                    IdempotencyToken = printJob.IdempotencyToken,
                                };
                                printWarningCallback(outOfPaperWarning);
                                warnings.Add(outOfPaperWarning);
                                _logger.LogWarning("out of paper");
                            }

                            // don't trigger timeout while out of paper
                            stopwatch.Restart();
                            await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                        }

                        // Paper jams follow the same pattern as missing paper: one warning per
                        // page, the timeout held off, and a one second pause per poll.
                        if (response.Any(x => x.IsPaperJam())) {
                            if (warnings.All(x => x.Message != "paper jam")) {
                                var paperJamWarning = new PrintJobWarning {
                                    Severity = "warning",
                                    Message = "paper jam",
                                    Paused = true,
                                    PausedAutomaticResume = true,
                                    SenderUid = printJob.SenderUid,
                                    ReceiverUid = printJob.ReceiverUid,
                                    PrinterUid = printJob.PrinterUid,
                                    FileName = printJob.FileName,
                                    IdempotencyToken = printJob.IdempotencyToken,
                                };
                                printWarningCallback(paperJamWarning);
                                warnings.Add(paperJamWarning);
                                _logger.LogWarning("paper jam");
                            }

                            // don't trigger timeout while jammed
                            stopwatch.Restart();
                            await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                        }

                        // Cutter jams are handled like paper jams; a reply can raise several of
                        // these warnings in one pass, each adding its own one second pause.
                        if (response.Any(x => x.IsCutterJam())) {
                            if (warnings.All(x => x.Message != "cutter jammed")) {
                                var cutterJamWarning = new PrintJobWarning {
                                    Severity = "warning",
                                    Message = "cutter jammed",
                                    Paused = true,
                                    PausedAutomaticResume = true,
                                    SenderUid = printJob.SenderUid,
                                    ReceiverUid = printJob.ReceiverUid,
                                    PrinterUid = printJob.PrinterUid,
                                    FileName = printJob.FileName,
                                    IdempotencyToken = printJob.IdempotencyToken,
                                };
                                printWarningCallback(cutterJamWarning);
                                warnings.Add(cutterJamWarning);
                                _logger.LogWarning("cutter jammed");
                            }

                            // don't trigger timeout while jammed
                            stopwatch.Restart();
                            await Task.Delay(TimeSpan.FromSeconds(1), CancellationToken.None);
                        }

                        // An acknowledgement anywhere in a multi-byte reply ends this page's wait
                        // at once, even when it is not the last byte. The break leaves the while
                        // loop, not only this if.
                        if (response.Any(x => x.IsTicketAck())) {
                            break;
                        }

                        lastStatus = response[^1];
                    }

                    // This check mainly serves single-byte replies, because multi-byte replies
                    // containing an acknowledgement have already left the loop. A hard error fails
                    // the job; any other status goes back to the IsReady test.
                    if (lastStatus.IsTicketAck()) {
                        break;
                    }

                    if (lastStatus.IsHardError()) {
                        return new PrintJobInfo { Failed = true, FailedReason = "print data rejected by fgl printer" };
                    }
                }

                // Progress is reported with a 1-based page number after the page's wait ends, and
                // only when the job asked for page progress.
                if (printProgress) {
                    pageProgressCallback(printJob, pageNumber);
                }

                pageNumber++;
            }

            // The PDF is deleted only on this success path; failed or timed-out jobs return
            // earlier and leave the file in place. An error while deleting is caught below and
            // reported as a failure.
            File.Delete(printJob.FilePath);

            // return success when all fgl data was transported to printer
            return new PrintJobInfo();
        } catch (Exception e) {
            // Any exception is logged with the file name and idempotency token and returned as a
            // failed job carrying the exception message. This includes exceptions from rendering,
            // and from a read if it throws when its token is cancelled.
            _logger.LogError($"failed to print document: {printJob.FileName}, token: {printJob.IdempotencyToken}", e);
            return new PrintJobInfo { Failed = true, FailedReason = e.Message };
        }
    }

    /// <summary>
    /// Allocates a PDFium bitmap without an alpha channel, which PDFium lays out as four bytes per
    /// pixel in B, G, R and unused order. It is painted white so that areas the page does not draw
    /// stay white. A null handle means PDFium could not allocate it.
    /// </summary>
    private static PdfBitmap CreateEmptyBitmap(int pixelWidth, int pixelHeight) {
        var bitmapPtr = fpdfview.FPDFBitmapCreate(pixelWidth, pixelHeight, 0);
        if (bitmapPtr is null) {
            throw new Exception($"Failed to create bitmap");
        }

        // white
        fpdfview.FPDFBitmapFillRect(bitmapPtr, 0, 0, pixelWidth, pixelHeight, 0xffffffff);
        return new PdfBitmap(bitmapPtr, pixelWidth, pixelHeight);
    }

    /// <summary>
    /// Turns every PDF page into one fgl byte block. The page is rendered stretched over the
    /// printer's full native pixel area and thresholded to 1-bit marks. Each bitmap column then
    /// becomes one command line, and the block ends with a form feed. Pages are processed one at a
    /// time, and their PDFium handles are released before the next page.
    /// </summary>
    private unsafe List<byte[]> GetFglPrintCommands(INativePixelPrinter printer, PrintJobRequest printJob) {
        var fglPages = new List<byte[]>();

        var doc = fpdfview.FPDF_LoadDocument(printJob.FilePath, null);
        if (doc == null) {
            throw new Exception("Failed to load document");
        }

        // PDF sizes are in points of 1/72 inch, so multiplying by dpi/72 gives printer pixels.
        // Example: a 288 x 432 point page at 203 dpi becomes 812 x 1218 pixels.
        var scaleX = printer.DpiX / 72f;
        var scaleY = printer.DpiY / 72f;

        var width = printer.NativeWidth;
        var height = printer.NativeHeight;

        var pageCount = fpdfview.FPDF_GetPageCount(doc);
        for (var i = 0; i < pageCount; i++) {
            var page = fpdfview.FPDF_LoadPage(doc, i);

            var pageHeight = fpdfview.FPDF_GetPageHeightF(page);
            var pageWidth = fpdfview.FPDF_GetPageWidthF(page);

            // These converted sizes only feed the rotation decision and the log line; the
            // rendering below always uses the native width and height.
            var convertedWidth = (int)Math.Round(pageWidth * scaleX);
            var convertedHeight = (int)Math.Round(pageHeight * scaleY);

            _logger.LogInfo($"page {i} size {convertedWidth}x{convertedHeight} printable {width}x{height}");

            // rotate 90 if the page better fits on the printable area then
            // rotated 90 degrees
            var rotateFlag = 0;
            // A rotation flag of 1 asks PDFium to render the page turned 90 degrees clockwise. It
            // is set only when the turned page matches the printer's aspect ratio within the
            // tolerance checked in ShouldSizeBeRotatedToFit.
            if (ShouldSizeBeRotatedToFit(
                    convertedWidth,
                    convertedHeight,
                    width,
                    height
                )) {
                rotateFlag = 1;
            }

            // The page is drawn over the whole native area, which stretches it to that size
            // regardless of its own aspect ratio. The handle is destroyed at the end of the loop
            // body.
            var pdfImageBitmap = CreateEmptyBitmap(width, height);
            fpdfview.FPDF_RenderPageBitmap(
                pdfImageBitmap.FpdfBitmap,
                page,
                0,
                0,
                width,
                height,
                rotateFlag,
                RenderFlags
            );

            var stride = pdfImageBitmap.GetStride();
            var bytesPerPixel = pdfImageBitmap.GetBytesPerPixel();
            // The reads below take three bytes per pixel in B, G, R order, so one-byte grayscale
            // bitmaps are rejected.
            if (bytesPerPixel == 1) {
                throw new Exception("Unsupported bitmap format: grayscale");
            }

            var buffer = fpdfview.FPDFBitmapGetBuffer(pdfImageBitmap.FpdfBitmap);
            if (buffer == IntPtr.Zero) {
                throw new Exception("Failed to get bitmap buffer");
            }

            // The array is indexed as [column, row]: the first dimension has one entry per bitmap
            // column. Each Span2D row below therefore holds one column's pixels from top to
            // bottom, and its length equals the height.
            Span2D<byte> rasterData = new byte[width, height];

            var pdfBitmapPtr = (byte*)buffer;
            for (var x = 0; x < width; x++) {
                for (var y = 0; y < height; y++) {
                    var offset = y * stride + x * bytesPerPixel;
                    var b = pdfBitmapPtr[offset];
                    var g = pdfBitmapPtr[offset + 1];
                    var r = pdfBitmapPtr[offset + 2];

                    // Standard luma weights turn the B, G and R values into one brightness value
                    // from 0 to 255.
                    var luminance = (byte)(0.299 * r + 0.587 * g + 0.114 * b);

                    // check if the pixel is black
                    if (luminance <= 100) {
                        // Dark pixels become 1 and light ones 0, and columns are stored mirrored.
                        // Example: with width 640, bitmap column 0 is stored at index 639 and
                        // column 639 at index 0. A luminance of exactly 100 still counts as black.
                        rasterData[width - x - 1, y] = 1;
                    } else {
                        rasterData[width - x - 1, y] = 0;
                    }
                }
            }

            var fglPagePackets = new List<byte[]>();
            for (var x = 0; x < width; x++) {
                // Each step takes one stored column, which after the mirroring is bitmap column
                // width - 1 - x. A command is emitted only when that column contains a mark.
                var row = rasterData.GetRowSpan(x);

                // Leading and trailing zeros are trimmed so only the stretch between the marks is
                // sent. A column of all zeros produces no command at all.
                var firstMark = 0;
                while (firstMark < row.Length && row[firstMark] == 0) {
                    firstMark++;
                }

                if (firstMark == row.Length) {
                    // nothing on this row
                    continue;
                }

                var lastMark = row.Length - 1;
                while (lastMark >= 0 && row[lastMark] == 0) {
                    lastMark--;
                }

                var dataSpan = row[firstMark..(lastMark + 1)];

                // build the RC command
                var commandString = $"<RC{x + printer.OffsetX},{firstMark + printer.OffsetY}><G{dataSpan.Length}>";

                // The position is the column index plus the printer's X offset, and the first
                // marked pixel plus its Y offset; the G value is the byte count of the graphic
                // data. Example: x 10, firstMark 40, offsets 0 and 0, and 25 data bytes give
                // <RC10,40><G25>. The header is ASCII, and the data bytes, each 0 or 1, follow
                // unchanged.
                var commandBytes = Encoding.ASCII.GetBytes(commandString);

                // concat commandBytes with dataSpan
                var result = new Span<byte>(new byte[commandBytes.Length + dataSpan.Length]);
                commandBytes.CopyTo(result);
                dataSpan.CopyTo(result[commandBytes.Length..]);

                fglPagePackets.Add(result.ToArray());
            }

            // printer form feed
            fglPagePackets.Add("\f"u8.ToArray());

            // concat fgl command packets
            var fglPageBytes = new byte[fglPagePackets.Sum(x => x.Length)];
            // Packets are copied back to back in creation order, so the page block is the column
            // commands followed by the form feed.
            var position = 0;
            foreach (var packet in fglPagePackets) {
                packet.CopyTo(fglPageBytes, position);
                position += packet.Length;
            }

            fglPages.Add(fglPageBytes);

            // Bitmap and page handles are released for each page, and the document is closed after
            // the loop.
            fpdfview.FPDFBitmapDestroy(pdfImageBitmap.FpdfBitmap);
            fpdfview.FPDF_ClosePage(page);
        }

        fpdfview.FPDF_CloseDocument(doc);

        return fglPages;
    }

    /// <summary>
    /// Collects one pixel rectangle per text glyph for the thresholding that makes text solid black
    /// or white. PDFium reports glyph boxes in page points with the origin at the bottom left. Each
    /// box is therefore scaled to the given pixel size and, without rotation, flipped vertically.
    /// Glyphs whose box cannot be read, or whose box falls outside the pixel area, are skipped, and
    /// an unreadable text layer yields an empty list.
    /// </summary>
    private List<IntRect> ConvertPdfTextPositionToPixels(
        FpdfPageT page,
        int pixelWidth,
        int pixelHeight,
        bool rotate90,
        float pdfPageWidth,
        float pdfPageHeight
    ) {
        var textBounds = new List<IntRect>();

        var textPage = fpdf_text.FPDFTextLoadPage(page);
        if (textPage == null) {
            _logger.LogWarning("could not read text positions from pdf");
            return [];
        }

        var glyphCount = fpdf_text.FPDFTextCountChars(textPage);
        for (var glyphIndex = 0; glyphIndex < glyphCount; glyphIndex++) {
            double charLeft = 0, charTop = 0, charRight = 0, charBottom = 0;

            var status = fpdf_text.FPDFTextGetCharBox(textPage, glyphIndex, ref charLeft, ref charRight, ref charBottom, ref charTop);
            if (status == 0) {
                _logger.LogWarning($"could not read text position {glyphIndex} from pdf");
                continue;
            }

            double x1, x2, y1, y2;

            // When the page is rendered turned 90 degrees, the page height maps to the pixel width
            // and the page width to the pixel height. The PDF's vertical coordinates thus become
            // horizontal pixels, and its horizontal coordinates become vertical ones.
            if (rotate90) {
                var scaleX = pixelWidth / pdfPageHeight;
                var scaleY = pixelHeight / pdfPageWidth;

                x1 = charBottom * scaleX;
                x2 = charTop * scaleX;

                y1 = charRight * scaleY;
                y2 = charLeft * scaleY;
            } else {
                // Example: a 100 x 200 point page mapped to 1000 x 2000 pixels scales by 10. A
                // glyph with left 10, right 20, top 150 and bottom 140 gives x from 100 to 200
                // and, after flipping, y from 500 to 600.
                var scaleX = pixelWidth / pdfPageWidth;
                var scaleY = pixelHeight / pdfPageHeight;

                x1 = charLeft * scaleX;
                x2 = charRight * scaleX;

                y1 = pixelHeight - charTop * scaleY;
                y2 = pixelHeight - charBottom * scaleY;
            }

            // Min and Abs make the rectangle come out the same whichever corner ended up larger.
            // The origin is floored and the size rounded up.
            var x = (int)Math.Floor(Math.Min(x1, x2));
            var y = (int)Math.Floor(Math.Min(y1, y2));

            var width = (int)Math.Ceiling(Math.Abs(x2 - x1));
            var height = (int)Math.Ceiling(Math.Abs(y2 - y1));

            // add some bleed
            if (x > 0) {
                x -= 1;
            }

            if (y > 0) {
                y -= 1;
            }

            // The bleed widens the box by one pixel on each side so that pixels just around the
            // glyph are included. Continuing the example, origin 100,500 with size 100 x 100
            // becomes 99,499 with size 102 x 102. At the image edge, x or y stays at 0 but the
            // size still grows.
            if (width < pixelWidth - 1) {
                width += 2;
            }

            if (height < pixelHeight - 1) {
                height += 2;
            }

            var intRect = new IntRect(x, y, width, height);

            // safety check: there should not be any glyph positions outside pixel bounds
            if (intRect.X + intRect.Width > pixelWidth ||
                intRect.Y + intRect.Height > pixelHeight ||
                intRect.X < 0 ||
                intRect.Y < 0) {
                _logger.LogWarning($"text position is outside of the printable area:{x1} {y1} {x2} {y2}");
                continue;
            }

            textBounds.Add(intRect);
        }

        // The text page handle is closed here; the early return above happens only when no handle
        // was opened.
        fpdf_text.FPDFTextClosePage(textPage);

        return textBounds;
    }

    /// <summary>
    /// Decides whether turning a page 90 degrees makes it fit the target. It returns false when the
    /// upright aspect ratio is at least as close to the target's, and true only when the rotated
    /// ratio is within 5 percent of the target ratio. Example: an 800 x 400 input (ratio 2) against
    /// a 400 x 800 target (0.5) differs by 1.5 upright and 0 rotated, within the 0.025 tolerance,
    /// so it rotates. A 1000 x 600 input rotated gives 0.6, off by 0.1, so it stays upright.
    /// </summary>
    private static bool ShouldSizeBeRotatedToFit(
        float inputWidth,
        float inputHeight,
        float targetWidth,
        float targetHeight
    ) {
        var inputAspectRatio = inputWidth / inputHeight;
        var targetAspectRatio = targetWidth / targetHeight;

        var rotatedInputAspectRatio = 1 / inputAspectRatio;

        if (Math.Abs(inputAspectRatio - targetAspectRatio) <= Math.Abs(rotatedInputAspectRatio - targetAspectRatio)) {
            return false;
        }

        var matchTolerance = targetAspectRatio * 0.05f;
        return Math.Abs(rotatedInputAspectRatio - targetAspectRatio) <= matchTolerance;
    }

    /// <summary>
    /// Splits a UNC-style name such as \\server\Queue into the machine "\\server" and the queue
    /// "Queue". The lazy machine group stops at the first backslash after the leading two, and the
    /// queue keeps everything after it, including further backslashes. Names containing no double
    /// backslash do not match and are treated as local queues.
    /// </summary>
    [GeneratedRegex(@"(?<machine>\\\\.*?)\\(?<queue>.*)")]
    private static partial Regex PrintQueueRegex();

    /// <summary>
    /// Prints to a system queue by converting the PDF into an XPS file rasterised for the queue's
    /// ticket, then submitting that file. Any exception, from opening the queue through conversion
    /// to submission, is logged and becomes a failed result with a generic reason.
    /// </summary>
    private IPrintJobInfo PrintDocumentWindows(WindowsPrinter windowsPrinter, PrintJobRequest printJob) {
        try {
            using var printQueue = AcquirePrintQueueForCurrentThread(windowsPrinter.NameIdentifier);
            // 600 dpi is used when the printer's native resolution could not be read at listing
            // time.
            var dpiX = windowsPrinter.NativeDpiX ?? 600; // fallback (should never happen)
            var dpiY = windowsPrinter.NativeDpiY ?? 600;

            // The user's ticket is preferred over the queue default. Its resolution is overwritten
            // with the native dpi, so the rasterisation in ConvertPdfToXps uses the same dpi as
            // the ticket sent with the job.
            var ticket = AcquireDefaultPrintTicket(printQueue);
            ticket.PageResolution = new PageResolution(dpiX, dpiY);

            // do not apply scaling, it will break rendering for small receipt printers
            // instead we handle scaling per page to support all page sizes
            ticket.PageScalingFactor = null;

            var xpsTempPath = ConvertPdfToXps(printJob.FilePath, ticket, printJob.Options, windowsPrinter.SupportsColor);

            // overwrite file name because auto-detection will set UUID random file name
            printQueue.CurrentJobSettings.Description = printJob.FileName;

            // send to printer
            _logger.LogInfo($"sending xps file {xpsTempPath} to printer");
            var watch = Stopwatch.StartNew();
            // The idempotency token becomes the job name, and the adjusted ticket travels with the
            // job. AddJob returns the queued job's info, whose IsInError state decides the result.
            var info = printQueue.AddJob(printJob.IdempotencyToken, xpsTempPath, true, ticket);
            watch.Stop();
            _logger.LogInfo($"xps sent to printer in {watch.ElapsedMilliseconds} ms");

            // A job already in error gets an empty failure reason; otherwise the reason stays
            // null.
            return new WindowsPrintJobInfo {
                Info = info,
                Failed = info.IsInError,
                FailedReason = info.IsInError ? "" : null
            };
        } catch (Exception e) {
            _logger.LogError($"failed to print document: {printJob.FileName}, token: {printJob.IdempotencyToken}", e);
            return new WindowsPrintJobInfo {
                Failed = true,
                FailedReason = "failed to parse input file"
            };
        }
    }

    /// <summary>
    /// Opens the queue on a remote print server when the name matches the UNC pattern, otherwise on
    /// the local server. Either server object is disposed when the method returns.
    /// </summary>
    private PrintQueue AcquirePrintQueueForCurrentThread(string printerName) {
        var match = PrintQueueRegex().Match(printerName);
        if (match.Success) {
            using var printServer = new PrintServer(match.Groups["machine"].Value);
            return printServer.GetPrintQueue(match.Groups["queue"].Value);
        }

        using var localPrintServer = new LocalPrintServer();
        return localPrintServer.GetPrintQueue(printerName);
    }

    /// <summary>
    /// Builds a WindowsPrinter entry for each installed printer name that is not blocklisted,
    /// reading its queue, capabilities, native resolution and default page size. Any exception
    /// during the listing is logged, and the result is then an empty list.
    /// </summary>
    private ImmutableList<IPrinter> GetAvailablePrintersWindows() {
        try {
            LocalPrintServer printServer = new();
            // The default queue is fetched once so each printer can be marked as system default by
            // comparing full names. When there is no default queue, no printer is marked.
            var defaultPrintQueue = LocalPrintServer.GetDefaultPrintQueue();

            var printers = System.Drawing.Printing.PrinterSettings
                .InstalledPrinters
                .OfType<string>()
                .Select(printerName => {

                    // Blocklisted names map to null and are removed by the Where below.
                    if (IsPrinterBlocklistedByName(printerName)) {
                        return null;
                    }

                    // Remote queues get a temporary print server of their own, disposed at the end
                    // of that branch. Local queues use the shared local server.
                    var match = PrintQueueRegex().Match(printerName);
                    PrintQueue printQueue;
                    bool isLocal;
                    if (match.Success) {
                        using PrintServer printServer = new(match.Groups["machine"].Value);
                        printQueue = printServer.GetPrintQueue(match.Groups["queue"].Value);
                        isLocal = false;
                    } else {
                        printQueue = printServer.GetPrintQueue(printerName);
                        isLocal = true;
                    }

                    var printCapabilities = printQueue.GetPrintCapabilities();

                    // Falls back to the full name when the queue reports a null or empty short
                    // name.
                    var printerNameDisplay = printQueue.Name;
                    if (printerNameDisplay == null || printerNameDisplay.Length == 0) {
                        printerNameDisplay = printQueue.FullName;
                    }

                    var nativeDpi = GetNativeDpi(printQueue, printCapabilities);
                    var ticket = AcquireDefaultPrintTicket(printQueue);

                    // size in 1/96 of a inch = device independent pixels
                    var maxWidth = ticket.PageMediaSize?.Width;
                    var maxHeight = ticket.PageMediaSize?.Height;

                    // NativeWidth and NativeHeight stay null when the ticket has no page media
                    // size. SupportsColor is true only if the capabilities list colour among the
                    // output options.
                    return new WindowsPrinter {
                        PrinterUid = GetPrinterUid(printQueue.FullName),
                        NameIdentifier = printerName,
                        Name = printerNameDisplay,
                        SystemDefault = printQueue.FullName == defaultPrintQueue?.FullName,
                        IsLocal = isLocal,
                        NativeDpiX = nativeDpi?.X,
                        NativeDpiY = nativeDpi?.Y,
                        NativeWidth = maxWidth,
                        NativeHeight = maxHeight,
                        SupportsColor = printCapabilities.OutputColorCapability.Contains(OutputColor.Color),
                    };
                })
                .Where(x => x != null)
                .ToList();

            printServer.Dispose();

            return printers.Cast<IPrinter>().ToImmutableList();
        } catch (Exception e) {
            _logger.LogError("failed to get available printers", e);
            return [];
        }
    }

    /// <summary>
    /// Picks the first resolution labelled High. If there is none, it takes the last Normal one
    /// seen, and if neither exists, the queue's default ticket resolution. Example: Normal 300,
    /// Normal 600, High 1200 returns 1200, while Normal 300 and Normal 600 alone return 600.
    /// </summary>
    private static PageResolution GetNativeDpi(PrintQueue queue, PrintCapabilities capabilities) {
        PageResolution? high = null;
        PageResolution? fallback = null;
        foreach (var resolution in capabilities.PageResolutionCapability) {
            if (resolution.QualitativeResolution == PageQualitativeResolution.High) {
                high = resolution;
                break;
            }

            if (resolution.QualitativeResolution == PageQualitativeResolution.Normal) {
                fallback = resolution;
            }
        }

        if (high != null) {
            return high;
        }

        if (fallback != null) {
            return fallback;
        }

        return queue.DefaultPrintTicket.PageResolution;
    }

    /// <summary>
    /// Writes an XPS package beside the PDF, at the same path with an .xps extension, holding one
    /// PNG image per page. Each page is rendered at the ticket's dpi into a target of the ticket's
    /// page media size. Per page, the method decides rotation and then the resize mode. Center fits
    /// the page inside the target with white padding, oversize_cut scales it to cover the target
    /// and crops the middle, and any other mode renders straight at target size. Optional
    /// thresholding in text boxes, or over the whole image, turns grey pixels into pure black or
    /// white.
    /// </summary>
    private string ConvertPdfToXps(string pdfFilePath, PrintTicket ticket, PrintJobRequestOptions options, bool supportsColor) {
        var resizeMode = options.ResizeMode;
        var overrideWidth = options.OverrideWidth;
        var overrideHeight = options.OverrideHeight;
        // Overrides are honoured only as a pair; if either is missing both are cleared, so later
        // code sees both or neither.
        if (overrideHeight == null || overrideWidth == null) {
            overrideWidth = null;
            overrideHeight = null;
        }
        // monochromeAa can change from "auto" to "text" during the page loop. Once changed it
        // stays "text", and later pages skip the auto check.
        var monochromeAa = options.MonochromeAa;
        _logger.LogInfo($"converting pdf to xps: {pdfFilePath}");
        var sw = Stopwatch.StartNew();
        // An existing file at that path is replaced, since the stream opens with FileMode.Create.
        var xpsFilePath = Path.ChangeExtension(pdfFilePath, ".xps");
        var doc = fpdfview.FPDF_LoadDocument(pdfFilePath, null);
        using var xpsFileStream = new FileStream(xpsFilePath, FileMode.Create, FileAccess.Write);
        // leaveOpen lets the archive write its closing data into the stream when it is disposed,
        // before the stream itself is disposed at the end.
        using var archive = new ZipArchive(xpsFileStream, ZipArchiveMode.Create, leaveOpen: true);

        // The package skeleton is written first: the content types, the document sequence, and
        // root relationships that point at the fixed document id.
        archive.CreateTextEntry("[Content_Types].xml", CompressionLevel.SmallestSize, XpsUtils.GetXpsContentTypesXml());
        archive.CreateTextEntry("FixedDocumentSequence.fdseq", CompressionLevel.SmallestSize, XpsUtils.GetXpsFixedDocumentSequence());

        var fixedDocUuid = Guid.NewGuid().ToXsId();
        archive.CreateTextEntry("_rels/.rels", CompressionLevel.SmallestSize, XpsUtils.GetXpsRels(fixedDocUuid));

        // An unset ticket resolution falls back to 600 dpi. XPS sizes are in 1/96 inch, so dpi/96
        // converts them to pixels; at 600 dpi that factor is 6.25.
        var dpiX = ticket.PageResolution.X ?? 600;
        var dpiY = ticket.PageResolution.Y ?? 600;
        var scaleX = dpiX / 96F;
        var scaleY = dpiY / 96F;

        // use max orientation for scaling target size (upright)
        var maxSizeX = ticket.PageMediaSize?.Width ?? 21 / 2.54 * 96; // 21cm width in 1/96 inch
        var maxSizeY = ticket.PageMediaSize?.Height ?? 29.7 / 2.54 * 96; // 29.7cm height in 1/96 inch
        var maxWidth = (int)(maxSizeX * scaleX);
        var maxHeight = (int)(maxSizeY * scaleY);

        var pageCount = fpdfview.FPDF_GetPageCount(doc);
        // The fixed document lists pageCount pages, matching the page entries written in the loop.
        archive.CreateTextEntry("Documents/1/FixedDocument.fdoc", CompressionLevel.SmallestSize, XpsUtils.GetXpsFixedDocument(pageCount));

        for (var i = 0; i < pageCount; i++) {
            var page = fpdfview.FPDF_LoadPage(doc, i);

            var pageHeight = fpdfview.FPDF_GetPageHeightF(page);
            var pageWidth = fpdfview.FPDF_GetPageWidthF(page);

            // PDF uses 1/72 of an inch as unit, not 1/96.
            // use common 72 unit from PDF and convert to 1/96 XPS unit and then to printer's dpi
            var standardHeight = pageHeight * 96F / 72F;
            var standardWidth = pageWidth * 96F / 72F;

            // Example: an A4 PDF page of 595 x 842 points becomes about 793.3 x 1122.7 after the
            // 96/72 factor, and at 600 dpi rounds to 4958 x 7017.
            var convertedWidth = (int)Math.Round(standardWidth * scaleX);
            var convertedHeight = (int)Math.Round(standardHeight * scaleY);

            // While usePdfPageSize is set, the sizes derived from the PDF page go through the
            // scaling below; overrides switch it off.
            bool usePdfPageSize = true;

            // rotate 90 if the page better fits on the printable area then
            // rotated 90 degrees
            bool rotate90 = false;
            // When rotation fits better, width and height are swapped so that the sizes describe
            // the turned page PDFium will render.
            if (ShouldSizeBeRotatedToFit(
                    convertedWidth,
                    convertedHeight,
                    maxWidth,
                    maxHeight
                )) {
                rotate90 = true;
                (convertedWidth, convertedHeight) = (convertedHeight, convertedWidth);
            }

            // With override sizes, the page's own size is ignored and rotation is decided again
            // from the override. The resize mode then follows from the fit: larger than the target
            // in either direction crops, exactly equal stretches, and anything else centers.
            // Example: with a 4960 x 7015 target, 4000 x 6000 centers, while 5000 x 6000 crops.
            if (overrideWidth.HasValue && overrideHeight.HasValue) {
                usePdfPageSize = false;

                convertedWidth = overrideWidth.Value;
                convertedHeight = overrideHeight.Value;

                rotate90 = ShouldSizeBeRotatedToFit(
                    convertedWidth,
                    convertedHeight,
                    maxWidth,
                    maxHeight
                );

                if (rotate90) {
                    (convertedWidth, convertedHeight) = (convertedHeight, convertedWidth);
                }

                if (convertedHeight > maxHeight || convertedWidth > maxWidth) {
                    resizeMode = "oversize_cut";
                } else {
                    resizeMode = "center";
                }

                // old parameter
                if (convertedHeight == maxHeight && convertedWidth == maxWidth) {
                    resizeMode = "stretch";
                }
            }

            // The automatic choice enables text thresholding when the output counts as monochrome.
            // This is taken from the ticket's colour setting when it has one, and otherwise
            // decided by the page's shape.
            if (monochromeAa == "auto") {
                var monochrome = false;

                if (!ticket.OutputColor.HasValue) {
                    // only run this heuristic for printers without color support
                    // this heuristic is targeted towards area machines (non-inline) paper support
                    var heightPerWidth = (float)convertedHeight / convertedWidth;
                    // Pages 2 to 3.5 times taller than wide, measured after rotation and
                    // overrides, count as monochrome. Example: 1000 x 2500 pixels gives 2.5 and
                    // enables text thresholding, while an A4 page at about 1.41 does not.
                    if (heightPerWidth is >= 2f and <= 3.5f) {
                        monochrome = true;
                    }
                } else {
                    monochrome = ticket.OutputColor == OutputColor.Monochrome;
                }

                if (monochrome) {
                    monochromeAa = "text";
                }
            }

            Bitmap pdfImage;
            // In center mode, oversize pages are scaled down keeping their aspect ratio, first to
            // the width and then to the height. Smaller pages keep their size and are padded in
            // GetBitmapSourceFromImageCenter.
            if (resizeMode == "center") {
                if (usePdfPageSize) {
                    /// scale image (oversize) or pad with white (undersize)
                    if (convertedWidth > maxWidth) {
                        // Example: 6000 x 8000 into 4960 x 7015 gives a width ratio of about 1.21
                        // and a result of 4960 x 6613, which already fits the height.
                        var ratio = (float)convertedWidth / maxWidth;
                        convertedWidth = maxWidth;
                        convertedHeight = (int)Math.Round(convertedHeight / ratio);
                    }

                    if (convertedHeight > maxHeight) {
                        var ratio = (float)convertedHeight / maxHeight;
                        convertedHeight = maxHeight;
                        convertedWidth = (int)Math.Round(convertedWidth / ratio);
                    }
                }

                // render pdf page
                var pageBitmap = CreateEmptyBitmap(convertedWidth, convertedHeight);
                // A rotate argument of 1 makes PDFium draw the page turned 90 degrees clockwise
                // into the already swapped size.
                fpdfview.FPDF_RenderPageBitmap(pageBitmap.FpdfBitmap, page, 0, 0, convertedWidth, convertedHeight, rotate90 ? 1 : 0, RenderFlags);

                // Text boxes are computed in the rendered page's pixel coordinates and are later
                // shifted by the centering padding.
                IList<IntRect>? textBounds = null;
                if (monochromeAa == "text") {
                    textBounds = ConvertPdfTextPositionToPixels(
                        page,
                        convertedWidth,
                        convertedHeight,
                        rotate90,
                        pdfPageWidth: pageWidth,
                        pdfPageHeight: pageHeight
                    );
                }

                if (monochromeAa == "all") {
                    // "all" replaces any boxes with one rectangle covering the whole page, so
                    // every page pixel is thresholded.
                    // make all pixels bold
                    textBounds = [new IntRect(0, 0, convertedWidth, convertedHeight)];
                }

                pdfImage = GetBitmapSourceFromImageCenter(
                    pageBitmap,
                    dpiX,
                    dpiY,
                    maxWidth,
                    maxHeight,
                    textBounds,
                    supportsColor
                );

                // The PDFium bitmap is only needed until the GDI+ copy exists, so it is destroyed
                // right after.
                fpdfview.FPDFBitmapDestroy(pageBitmap.FpdfBitmap);
            } else if (resizeMode == "oversize_cut") {
                /// scale image (oversize) or pad with white (undersize)
                if (usePdfPageSize) {
                    // In oversize_cut mode, a page exceeding the target in both directions is
                    // scaled by the smaller of the two ratios, so one side matches the target and
                    // the other stays larger and gets cropped. Example: 6000 x 9000 into 4000 x
                    // 7000 has ratios 1.5 and about 1.29; the height wins, giving 4667 x 7000, and
                    // 667 columns are cut.
                    if (convertedWidth > maxWidth && convertedHeight > maxHeight) {
                        var ratioW = (float)convertedWidth / maxWidth;
                        var ratioH = (float)convertedHeight / maxHeight;
                        if (ratioW < ratioH) {
                            convertedWidth = maxWidth;
                            convertedHeight = (int)Math.Round(convertedHeight / ratioW);
                        } else {
                            convertedHeight = maxHeight;
                            convertedWidth = (int)Math.Round(convertedWidth / ratioH);
                        }
                    } else {
                        // this is from the original implementation with
                        // "FIT_IMAGE_TO_PRINTING_AREA": true
                        if (convertedWidth < maxWidth && convertedHeight < maxHeight) {
                            // When both sides are smaller, the page is enlarged by the smaller
                            // ratio so that it fills one side exactly. Example: 1000 x 1500 into
                            // 2000 x 3000 has both ratios at 2 and becomes 2000 x 3000. A page
                            // larger in only one direction is left unscaled.
                            var ratioW = (float)maxWidth / convertedWidth;
                            var ratioH = (float)maxHeight / convertedHeight;
                            if (ratioW <= ratioH) {
                                convertedHeight = (int)Math.Round(convertedHeight * ratioW);
                                convertedWidth = maxWidth;
                            } else {
                                convertedWidth = (int)Math.Round(convertedWidth * ratioH);
                                convertedHeight = maxHeight;
                            }
                        }
                    }
                }

                // render pdf page
                var pageBitmap = CreateEmptyBitmap(convertedWidth, convertedHeight);
                fpdfview.FPDF_RenderPageBitmap(pageBitmap.FpdfBitmap, page, 0, 0, convertedWidth, convertedHeight, rotate90 ? 1 : 0, RenderFlags);

                // Text boxes are computed in the rendered page's pixel coordinates and are later
                // shifted back by the crop offset.
                IList<IntRect>? textBounds = null;
                if (monochromeAa == "text") {
                    textBounds = ConvertPdfTextPositionToPixels(
                        page,
                        convertedWidth,
                        convertedHeight,
                        rotate90,
                        pdfPageWidth: pageWidth,
                        pdfPageHeight: pageHeight
                    );
                }

                if (monochromeAa == "all") {
                    // make all pixels bold
                    textBounds = [new IntRect(0, 0, convertedWidth, convertedHeight)];
                }

                // The crop takes the target-sized middle of the rendered bitmap.
                pdfImage = GetBitmapSourceFromImageCropCenter(
                    pageBitmap,
                    dpiX,
                    dpiY,
                    maxWidth,
                    maxHeight,
                    textBounds,
                    supportsColor
                );

                fpdfview.FPDFBitmapDestroy(pageBitmap.FpdfBitmap);
            } else {
                // render pdf page
                var pageBitmap = CreateEmptyBitmap(maxWidth, maxHeight);
                // Any other mode, including stretch, renders directly at target size, so the page
                // fills the target whatever its aspect ratio.
                fpdfview.FPDF_RenderPageBitmap(pageBitmap.FpdfBitmap, page, 0, 0, maxWidth, maxHeight, rotate90 ? 1 : 0, RenderFlags);

                IList<IntRect>? textBounds = null;
                if (monochromeAa == "text") {
                    textBounds = ConvertPdfTextPositionToPixels(
                        page,
                        maxWidth,
                        maxHeight,
                        rotate90,
                        pdfPageWidth: pageWidth,
                        pdfPageHeight: pageHeight
                    );
                }

                if (monochromeAa == "all") {
                    // make all pixels bold
                    textBounds = [new IntRect(0, 0, maxWidth, maxHeight)];
                }

                pdfImage = GetBitmapSourceFromImage(pageBitmap, dpiX, dpiY, textBounds, supportsColor);

                fpdfview.FPDFBitmapDestroy(pageBitmap.FpdfBitmap);
            }

            // Each page image gets a random id that names its PNG resource; the relationships
            // entry links the page markup to it.
            var pageUuid = Guid.NewGuid().ToString();

            // The page is declared at the target size converted back to 1/96 inch by dividing by
            // the dpi factor. At 600 dpi, a 4960 pixel width becomes 793.
            archive.CreateTextEntry($"Documents/1/Pages/{i + 1}.fpage", CompressionLevel.SmallestSize, XpsUtils.GetXpsPage((int)(maxWidth / scaleX), (int)(maxHeight / scaleY), pageUuid));
            archive.CreateTextEntry($"Documents/1/Pages/_rels/{i + 1}.fpage.rels", CompressionLevel.SmallestSize, XpsUtils.GetXpsPageRels(pageUuid, Guid.NewGuid().ToXsId()));
            // The PNG goes into its own compressed entry. The entry stream is closed before the
            // next entry is created, since ZipArchive in Create mode allows only one open entry at
            // a time.
            var image = archive.CreateEntry($"Resources/{pageUuid}.png", CompressionLevel.SmallestSize);
            var stream = image.Open();
            pdfImage.Save(stream, ImageFormat.Png);
            stream.Flush();
            stream.Close();
            // The GDI+ bitmap is disposed for each page, so only one page image is held at a time.
            pdfImage.Dispose();

            fpdfview.FPDF_ClosePage(page);
        }

        xpsFileStream.Flush();
        // Disposing the archive writes the zip central directory; the file stream is disposed
        // after that.
        archive.Dispose();
        xpsFileStream.Dispose();

        sw.Stop();
        _logger.LogInfo($"conversion completed in {sw.ElapsedMilliseconds} ms");

        fpdfview.FPDF_CloseDocument(doc);
        return xpsFilePath;
    }

    /// <summary>
    /// Copies a PDFium bitmap into a GDI+ bitmap. Colour output keeps the B, G and R bytes in the
    /// same order in a 24-bit image, while other output stores one luminance byte per pixel in an
    /// 8-bit indexed image. Source and destination strides are taken separately because rows on
    /// either side can be padded.
    /// </summary>
    private static unsafe Bitmap CreateBitmapFromPdfBitmap(PdfBitmap image, int dpiX, int dpiY, bool supportsColor) {
        var srcBytesPerPixel = image.GetBytesPerPixel();
        // Fewer than three bytes cannot supply the B, G, R triple read below.
        if (srcBytesPerPixel < 3) {
            throw new NotSupportedException("unsupported image format");
        }

        var dstPixelFormat = supportsColor ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed;

        var width = image.Width;
        var height = image.Height;

        var bitmap = new Bitmap(width, height, dstPixelFormat);
        if (!supportsColor) {
            // A new indexed image has a colour palette; the luminance bytes index a grey ramp.
            var palette = bitmap.Palette;
            for (var i = 0; i < palette.Entries.Length; i++) {
                palette.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
            }
            bitmap.Palette = palette;
        }
        var data = bitmap.LockBits(
            new Rectangle(0, 0, width, height),
            ImageLockMode.WriteOnly,
            dstPixelFormat
        );

        try {
            var dstBytesPerPixel = supportsColor ? 3 : 1;
            var dstPtr = (byte*)data.Scan0;
            var srcStride = image.GetStride();
            var srcPtr = (byte*)fpdfview.FPDFBitmapGetBuffer(image.FpdfBitmap);
            var dstStride = data.Stride;

            for (var y = 0; y < height; y++) {
                for (var x = 0; x < width; x++) {
                    // The source offset uses PDFium's stride and its bytes per pixel, and the
                    // destination offset uses the GDI+ stride with 3 or 1 bytes. This keeps rows
                    // of different padded lengths aligned.
                    var srcOffset = y * srcStride + x * srcBytesPerPixel;
                    var dstOffset = y * dstStride + x * dstBytesPerPixel;

                    if (supportsColor) {
                        dstPtr[dstOffset] = srcPtr[srcOffset];
                        dstPtr[dstOffset + 1] = srcPtr[srcOffset + 1];
                        dstPtr[dstOffset + 2] = srcPtr[srcOffset + 2];
                    } else {
                        var b = srcPtr[srcOffset];
                        var g = srcPtr[srcOffset + 1];
                        var r = srcPtr[srcOffset + 2];

                        // calculate luminance
                        var luminance = (byte)(0.299 * r + 0.587 * g + 0.114 * b);

                        dstPtr[dstOffset] = luminance;
                    }
                }
            }

            // Add DPI metadata
            bitmap.SetResolution(dpiX, dpiY);

            return bitmap;
        } finally {
            // UnlockBits runs in finally after the return value has been chosen, so the bitmap is
            // returned unlocked.
            bitmap.UnlockBits(data);
        }
    }

    /// <summary>
    /// Places a rendered page unscaled in the middle of a white target-sized image, then optionally
    /// thresholds the text boxes. Odd padding puts the extra pixel on the right or bottom: 5 spare
    /// pixels give 2 on the left and 3 on the right.
    /// </summary>
    private static unsafe Bitmap GetBitmapSourceFromImageCenter(
        PdfBitmap pdfImage,
        int dpiX,
        int dpiY,
        int targetWidth,
        int targetHeight,
        IList<IntRect>? textBounds,
        bool supportsColor
    ) {
        using Bitmap image = CreateBitmapFromPdfBitmap(pdfImage, dpiX, dpiY, supportsColor);

        // center intermediate image in target image
        if (image.Width > targetWidth || image.Height > targetHeight) {
            // Center mode relies on the caller having shrunk oversize pages first; a page still
            // larger than the target ends the job with an exception.
            throw new Exception("resize center image is larger than target size");
        }

        int paddingWidth = targetWidth - image.Width;
        int paddingHeight = targetHeight - image.Height;

        Bitmap centered = new Bitmap(targetWidth, targetHeight, supportsColor ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);
        if (supportsColor) {
            using (Graphics g = Graphics.FromImage(centered)) {
                g.Clear(System.Drawing.Color.White);
                g.DrawImage(image, paddingWidth / 2, paddingHeight / 2, image.Width, image.Height);
            }
        } else {
            CopyIndexedIntoWhite(image, new Rectangle(0, 0, image.Width, image.Height), centered, paddingWidth / 2, paddingHeight / 2);
        }

        // process bold logic
        if (textBounds is null) {
            return centered;
        }

        // The image is locked for reading and writing so that thresholded pixels are changed in
        // place.
        var textData = centered.LockBits(new Rectangle(0, 0, centered.Width, centered.Height), ImageLockMode.ReadWrite, supportsColor ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);

        var bytesPerPixel = supportsColor ? 3 : 1;
        var textDataPtr = (byte*)textData.Scan0;
        int paddingX = paddingWidth / 2;
        int paddingY = paddingHeight / 2;
        int textDataStride = textData.Stride;

        foreach (var bounds in textBounds) {
            int textX = bounds.X;
            int textY = bounds.Y;
            int textW = bounds.Width;
            int textH = bounds.Height;

            for (int y = textY; y < textY + textH; y++) {
                for (int x = textX; x < textX + textW; x++) {
                    // Box coordinates are shifted by the left and top padding so that they address
                    // the page's position inside the padded image.
                    int offset = (y + paddingY) * textDataStride + (x + paddingX) * bytesPerPixel;
                    if (supportsColor) {
                        byte b = textDataPtr[offset];
                        byte g = textDataPtr[offset + 1];
                        byte r = textDataPtr[offset + 2];

                        // calculate luminance
                        byte luminance = (byte)(0.299 * r + 0.587 * g + 0.114 * b);

                        // using 100 instead of 128 for better results
                        if (luminance > 100) {
                            // Each pixel inside a box becomes pure white above luminance 100 and
                            // pure black at or below it. Example: grey 120,120,120 turns white,
                            // and 90,90,90 turns black.
                            textDataPtr[offset] = 255;
                            textDataPtr[offset + 1] = 255;
                            textDataPtr[offset + 2] = 255;
                        } else {
                            textDataPtr[offset] = 0;
                            textDataPtr[offset + 1] = 0;
                            textDataPtr[offset + 2] = 0;
                        }
                    } else {
                        // In 8-bit output the stored byte is already the luminance, so it is
                        // thresholded directly.
                        if (textDataPtr[offset] > 100) {
                            textDataPtr[offset] = 255;
                        } else {
                            textDataPtr[offset] = 0;
                        }
                    }
                }
            }
        }

        centered.UnlockBits(textData);

        return centered;
    }

    /// <summary>
    /// GDI+ creates no Graphics on an indexed image, so for one this copies the source window, with
    /// the source's palette, into the white target at the given position. The part of the window
    /// outside the source stays white.
    /// </summary>
    private static unsafe void CopyIndexedIntoWhite(Bitmap source, Rectangle window, Bitmap target, int targetX, int targetY) {
        target.Palette = source.Palette;
        var visible = Rectangle.Intersect(window, new Rectangle(0, 0, source.Width, source.Height));
        var sourceData = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format8bppIndexed);
        var targetData = target.LockBits(new Rectangle(0, 0, target.Width, target.Height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
        try {
            for (var y = 0; y < target.Height; y++) {
                new Span<byte>((byte*)targetData.Scan0 + y * targetData.Stride, target.Width).Fill(255);
            }
            for (var y = 0; y < visible.Height; y++) {
                var targetRow = (byte*)targetData.Scan0 + (targetY + visible.Y - window.Y + y) * targetData.Stride;
                new Span<byte>((byte*)sourceData.Scan0 + (visible.Y + y) * sourceData.Stride + visible.X, visible.Width)
                    .CopyTo(new Span<byte>(targetRow + targetX + visible.X - window.X, visible.Width));
            }
        } finally {
            source.UnlockBits(sourceData);
            target.UnlockBits(targetData);
        }
    }

    /// <summary>
    /// Cuts the middle target-sized window out of a rendered page, then optionally thresholds the
    /// text boxes. The extra width and height are split in half, so a 4667 pixel wide page in a
    /// 4000 pixel target starts its window at column 333.
    /// </summary>
    private static unsafe Bitmap GetBitmapSourceFromImageCropCenter(
        PdfBitmap pdfImage,
        int dpiX,
        int dpiY,
        int targetWidth,
        int targetHeight,
        IList<IntRect>? textBounds,
        bool supportsColor
    ) {
        using Bitmap image = CreateBitmapFromPdfBitmap(pdfImage, dpiX, dpiY, supportsColor);

        // center intermediate image in target image
        int extraWidth = image.Width - targetWidth;
        int extraHeight = image.Height - targetHeight;

        Bitmap cropped = new Bitmap(targetWidth, targetHeight, supportsColor ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);
        // sourceRect is the window in the larger image; it is drawn pixel for pixel into the full
        // destination rectangle.
        var sourceRect = new Rectangle(extraWidth / 2, extraHeight / 2, targetWidth, targetHeight);
        if (supportsColor) {
            using (Graphics g = Graphics.FromImage(cropped)) {
                g.DrawImage(image, new Rectangle(0, 0, targetWidth, targetHeight), sourceRect, GraphicsUnit.Pixel);
            }
        } else {
            CopyIndexedIntoWhite(image, sourceRect, cropped, 0, 0);
        }

        // process bold logic
        if (textBounds is null) {
            return cropped;
        }

        var textData = cropped.LockBits(new Rectangle(0, 0, cropped.Width, cropped.Height), ImageLockMode.ReadWrite, supportsColor ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed);

        var bytesPerPixel = supportsColor ? 3 : 1;
        var textDataPtr = (byte*)textData.Scan0;
        int cropX = extraWidth / 2;
        int cropY = extraHeight / 2;
        int textDataStride = textData.Stride;

        foreach (var bounds in textBounds) {
            int textY = bounds.Y;
            int textX = bounds.X;
            int textH = bounds.Height;
            int textW = bounds.Width;

            for (int y = textY; y < textY + textH; y++) {
                // Box rows are shifted back by the crop offset, and rows that fall outside the
                // window are skipped.
                int targetY = y - cropY;
                if (targetY < 0 || targetY >= targetHeight) {
                    continue;
                }

                for (int x = textX; x < textX + textW; x++) {
                    // Columns are shifted and skipped the same way as rows.
                    int targetX = x - cropX;
                    if (targetX < 0 || targetX >= targetWidth) {
                        continue;
                    }

                    int offset = targetY * textDataStride + targetX * bytesPerPixel;
                    if (supportsColor) {
                        byte b = textDataPtr[offset];
                        byte g = textDataPtr[offset + 1];
                        byte r = textDataPtr[offset + 2];

                        // calculate luminance
                        byte luminance = (byte)(0.299 * r + 0.587 * g + 0.114 * b);

                        // using 100 instead of 128 for better results
                        if (luminance > 100) {
                            textDataPtr[offset] = 255;
                            textDataPtr[offset + 1] = 255;
                            textDataPtr[offset + 2] = 255;
                        } else {
                            textDataPtr[offset] = 0;
                            textDataPtr[offset + 1] = 0;
                            textDataPtr[offset + 2] = 0;
                        }
                    } else {
                        if (textDataPtr[offset] > 100) {
                            textDataPtr[offset] = 255;
                        } else {
                            textDataPtr[offset] = 0;
                        }
                    }
                }
            }
        }

        cropped.UnlockBits(textData);

        return cropped;
    }

    /// <summary>
    /// Used when the page was rendered straight at target size: the copy needs no placement, and
    /// text boxes apply at their own coordinates.
    /// </summary>
    private static unsafe Bitmap GetBitmapSourceFromImage(
        PdfBitmap pdfImage,
        int dpiX,
        int dpiY,
        IList<IntRect>? textBounds,
        bool supportsColor
    ) {

        // Without text boxes, the plain copy is returned as it is.
        var bitmap = CreateBitmapFromPdfBitmap(pdfImage, dpiX, dpiY, supportsColor);
        if (textBounds is null) {
            return bitmap;
        }

        var textData = bitmap.LockBits(
            new Rectangle(0, 0, bitmap.Width, bitmap.Height),
            ImageLockMode.ReadWrite,
            supportsColor ? PixelFormat.Format24bppRgb : PixelFormat.Format8bppIndexed
        );

        var bytesPerPixel = supportsColor ? 3 : 1;

        var dstPtr = (byte*)textData.Scan0;
        var dstStride = textData.Stride;

        foreach (var bounds in textBounds) {
            var textX = bounds.X;
            var textY = bounds.Y;

            var textW = bounds.Width;
            var textH = bounds.Height;

            for (var y = textY; y < textY + textH; y++) {
                for (var x = textX; x < textX + textW; x++) {
                    // Thresholding here turns luminance below 100 black and 100 or more white.
                    var dstOffset = y * dstStride + x * bytesPerPixel;
                    if (supportsColor) {
                        var b = dstPtr[dstOffset];
                        var g = dstPtr[dstOffset + 1];
                        var r = dstPtr[dstOffset + 2];

                        // calculate luminance
                        var luminance = (byte)(0.299 * r + 0.587 * g + 0.114 * b);

                        // using 100 instead of 128 for better results
                        if (luminance < 100) {
                            // black
                            dstPtr[dstOffset] = 0;
                            dstPtr[dstOffset + 1] = 0;
                            dstPtr[dstOffset + 2] = 0;
                        } else {
                            // white
                            dstPtr[dstOffset] = 255;
                            dstPtr[dstOffset + 1] = 255;
                            dstPtr[dstOffset + 2] = 255;
                        }
                    } else {
                        // Grey bytes below 100 become 0, and the rest become 255.
                        dstPtr[dstOffset] = (byte)((dstPtr[dstOffset] < 100) ? 0 : 255);
                    }
                }
            }
        }

        bitmap.UnlockBits(textData);

        return bitmap;
    }

    /// <summary>
    /// Returns the user ticket, otherwise the queue default, otherwise a blank ticket. A
    /// PrintSystemException while reading either property also yields a blank ticket. A blank
    /// ticket has no resolution or media size, so callers fall back to their own defaults or leave
    /// those values null.
    /// </summary>
    private static PrintTicket AcquireDefaultPrintTicket(PrintQueue printQueue) {
        try {
            var defaultPrintTicket = printQueue.UserPrintTicket ?? printQueue.DefaultPrintTicket;
            if (defaultPrintTicket != null) {
                return defaultPrintTicket;
            }
        } catch (PrintSystemException) {
            return new PrintTicket();
        }

        return new PrintTicket();
    }
}
