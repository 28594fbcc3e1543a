/*
 * Runs as a hosted background service that keeps a Socket.IO link to the configured server,
 * accepts print commands, and forwards checked jobs to the local print queue. ExecuteAsync reads
 * items from SocketWorkerChannel. Server data changes rebuild the client, printer changes refresh
 * the reported printer list, and job outcomes are emitted back to the sender as push_instance
 * events. Incoming "print" messages are deduplicated by idempotency token and then pass through
 * PrintAsync, which holds out-of-sequence pages of a multi-page order in a deferred list.
 * PrintNextDeferredAsync releases deferred pages after each job and on a ten-second timer loop.
 */
using Microsoft.Extensions.Hosting;
using BrineRex.ChannelData;
using BrineRex.DTO;
using BrineRex.Support;
using SocketIO.Serializer.Core;
using SocketIO.Serializer.MessagePack;
using SocketIOClient;
using System.Collections.Concurrent;
using System.Linq;

namespace BrineRex;

public class SocketWorker : BackgroundService
{
    /// <summary>
    /// A seen token is pruned once it is older than this, so a resend of the same token more than
    /// 10 minutes later is processed again.
    /// </summary>
    private static readonly TimeSpan PrintJobTokenMemoryDuration = TimeSpan.FromMinutes(10);
    /// <summary>
    /// After the new client comes online or times out, the old client stays connected this much
    /// longer, so the two overlap for 20 seconds.
    /// </summary>
    private static readonly TimeSpan ObsoleteClientDisconnectDelay = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Upper bound on waiting for the replacement client's ConnectionEstablished before the
    /// obsolete client is torn down anyway.
    /// </summary>
    private static readonly TimeSpan NewClientOnlineTimeout = TimeSpan.FromMinutes(2);

    private readonly ISqliteLogger _logger;
    private readonly ChannelManager _channelManager;
    private readonly SettingsManager _settingsManager;
    private const string AppId = "brinerex_desktop";
    /// <summary>
    /// Current Socket.IO client. It is null until server data with URL, room and device uid
    /// arrives, and it is replaced by OnServerDataChanged.
    /// </summary>
    private SocketIOClient.SocketIO? _client;
    /// <summary>
    /// Printer snapshot reported in device info. It is replaced wholesale on each PrintersChanged
    /// and starts empty.
    /// </summary>
    private List<SocketPrinterInfo> _printers;
    private string? _deviceUid;
    private string? _printRoom;
    /// <summary>
    /// Reference origin for download and success-call URLs. While it is null, every URL download is
    /// rejected and every success URL is blanked.
    /// </summary>
    private string? _websocketUri;

    /// <summary>
    /// Per-client state captured by that client's handlers. ConnectionEstablished completes after
    /// the room and device joins are emitted. Obsolete makes the handlers drop events once a newer
    /// client replaces this one. RunContinuationsAsynchronously keeps the waiter in
    /// OnServerDataChanged from resuming inline on the socket's connect callback.
    /// </summary>
    private sealed class SocketClientState
    {
        public TaskCompletionSource ConnectionEstablished { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public volatile bool Obsolete;
        public volatile bool Connecting;
    }

    private SocketClientState? _clientState;

    /// <summary>
    /// The socket client runs its handlers concurrently; server_message and the timer loop take
    /// this first, so the messages and deferred releases are handled one at a time, as the page
    /// ordering state expects.
    /// </summary>
    private readonly SemaphoreSlim _serverMessageLock = new(1, 1);

    /// <summary>
    /// Page orders that finished, were aborted or expired. A new job whose uid matches one of these
    /// is dropped, so late or repeated pages of a closed order never print. PrintAsync removes one
    /// entry per call once the queue holds more than 20.
    /// </summary>
    private readonly Queue<OrderedPrintJobContext> _closedPrintJobContexts;
    /// <summary>
    /// Jobs held back because they did not match the open order's uid and next index. With no order
    /// open they are released oldest first; otherwise only the exact next page is released.
    /// </summary>
    private readonly List<SocketPrintJob> _deferredPrintJobs;

    /// <summary>
    /// The page order being printed. While it is open, only a job with its uid and CurrentIndex
    /// gets past the ordering step of PrintAsync.
    /// </summary>
    private OrderedPrintJobContext? _orderedPrintJobContext;

    /// <summary>
    /// Drives PrintNextDeferredAsync every 10 seconds. This lets an expired order close and its
    /// held jobs be released even when no new job arrives.
    /// </summary>
    private readonly PeriodicTimer _deferredPrintJobTimeoutTimer;

    private bool _disposed;

    public SocketWorker(ISqliteLogger logger, ChannelManager channelManager, SettingsManager settingsManager)
    {
        _logger = logger;
        _channelManager = channelManager;
        _settingsManager = settingsManager;
        _printers = [];

        _closedPrintJobContexts = new Queue<OrderedPrintJobContext>();
        _deferredPrintJobs = [];
        _deferredPrintJobTimeoutTimer = new PeriodicTimer(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Maps an idempotency token to the UTC time it was first seen.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _seenPrintJobTokens = new();

    /// <summary>
    /// Returns true when the job should be processed. Null or empty tokens are never tracked, so
    /// they always pass. Expired entries are pruned first, then TryAdd fails for a token already
    /// present. For example, a token seen at time t is rejected at t+5 min but accepted at t+11
    /// min, because by then it has been pruned.
    /// </summary>
    private bool TryMarkPrintJobTokenSeen(string idempotencyToken)
    {
        if (string.IsNullOrEmpty(idempotencyToken))
            return true;

        var now = DateTime.UtcNow;

        // Removing entries while enumerating a ConcurrentDictionary is allowed; its enumerator
        // does not throw on concurrent modification.
        foreach (var kvp in _seenPrintJobTokens)
        {
            if (now - kvp.Value > PrintJobTokenMemoryDuration)
                _seenPrintJobTokens.TryRemove(kvp.Key, out _);
        }

        return _seenPrintJobTokens.TryAdd(idempotencyToken, now);
    }

    private List<SocketPrinterInfo> GetCurrentPrinterInfo()
    {
        return _printers;
    }

    /// <summary>
    /// Closes the open order if it is complete or expired, then releases at most one deferred job.
    /// PrintAsync calls back here at each of its exits after validation, so one released job chains
    /// into the next until nothing more fits.
    /// </summary>
    private async Task PrintNextDeferredAsync()
    {
        if (_orderedPrintJobContext is {} ctx)
        {
            // CurrentIndex is the next expected page, so an order with TotalPages 3 is complete
            // once CurrentIndex reaches 3. An expired order is closed even with pages still
            // missing.
            if (ctx.CurrentIndex >= ctx.TotalPages || ctx.IsExpired)
            {
                _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                _orderedPrintJobContext = null;
            }
        }

        if (_deferredPrintJobs.Count == 0)
        {
            return;
        }

        if (_orderedPrintJobContext is null)
        {
            // PrintAsync may drop this job if its order is already closed, start its order, or
            // defer it again to the end of the list if its index is not the one the new context
            // expects.
            var firstPrintJob = _deferredPrintJobs.First();
            _deferredPrintJobs.Remove(firstPrintJob);
            await PrintAsync(firstPrintJob);
        }
        else
        {
            // Only the exact next page of the open order qualifies. If it has not arrived yet, the
            // method stops and the timer retries later.
            var nextPrintJob = _deferredPrintJobs.FirstOrDefault(x => x.Options.PageOrderUid == _orderedPrintJobContext.Uid && x.Options.PageOrderIndex == _orderedPrintJobContext.CurrentIndex);
            if (nextPrintJob is null)
            {
                return;
            }
            _deferredPrintJobs.Remove(nextPrintJob);
            await PrintAsync(nextPrintJob);
        }
    }

    /// <summary>
    /// Per-job path in three steps. First it applies page ordering: it opens a context for a new
    /// order, handles aborts and defers out-of-sequence pages. Then it writes the document to a
    /// temp file, either from a data URL or from an https URL on the socket server's origin.
    /// Finally it resolves the printer, enqueues a worker job and reports print_start. Each
    /// rejection reports print_fail and either closes the order (PageOrderAbortOnError) or skips
    /// the page by advancing the index, then tries the next deferred job.
    /// </summary>
    private async Task PrintAsync(SocketPrintJob printJob)
    {
        // Keeps the closed-order memory bounded by dropping the oldest entry.
        if (_closedPrintJobContexts.Count > 20)
        {
            _closedPrintJobContexts.Dequeue();
        }

        // check if we can clean up last page order - pageindex equals totalpages means all pages printed
        if (_orderedPrintJobContext is not null && _orderedPrintJobContext.CurrentIndex >= _orderedPrintJobContext.TotalPages)
        {
            _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
            _orderedPrintJobContext = null;
        }

        // A uid already in the closed queue means that order is over. Its page is dropped
        // silently, with no failure report.
        if (_orderedPrintJobContext is null && printJob.Options.PageOrderUid is not null)
        {
            if (_closedPrintJobContexts.Any(x => x.Uid == printJob.Options.PageOrderUid))
            {
                return;
            }
            // The new context takes its page count and uid from whichever page of the order
            // arrives first.
            _orderedPrintJobContext = new OrderedPrintJobContext(printJob.Options.PageOrderCount, printJob.Options.PageOrderUid);
        }

        if (_orderedPrintJobContext is not null)
        {
            // An abort for the open order closes it without printing or reporting. An abort
            // carrying a different uid falls through to the mismatch check below.
            if (printJob.Options.PageOrderUid == _orderedPrintJobContext.Uid && printJob.Options.PageOrderAbortPrint)
            {
                _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                _orderedPrintJobContext = null;
                return;
            }

            // A page from another order, or the wrong page of this one, is deferred. The exception
            // is an expired open order: it is closed and this job goes on to print with no order
            // context at all.
            if (printJob.Options.PageOrderUid != _orderedPrintJobContext.Uid || printJob.Options.PageOrderIndex != _orderedPrintJobContext.CurrentIndex)
            {
                if (_orderedPrintJobContext.IsExpired)
                {
                    _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                    _orderedPrintJobContext = null;
                }
                else
                {
                    _deferredPrintJobs.Add(printJob);
                    return;
                }
            }
        }

        // A random name keeps concurrent jobs apart while keeping the extension from FileName.
        // GetExtension yields an empty string when FileName has none.
        var tempFilePath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + Path.GetExtension(printJob.FileName));

        // validate inputs
        if (printJob.File.StartsWith("data:", StringComparison.InvariantCulture))
        {
            // Everything after the first comma is decoded as base64, whatever media type or marker
            // precedes it. Invalid base64 is handled as invalid url-data.
            var commaIndex = printJob.File.IndexOf(',');
            var bytes = new byte[printJob.File.Length];
            // IndexOf returns -1 when there is no comma, so the else branch handles a data URL
            // with no payload separator.
            if (commaIndex > 0 && System.Convert.TryFromBase64String(printJob.File[(commaIndex + 1)..], bytes, out var length))
            {
                await File.WriteAllBytesAsync(tempFilePath, bytes[..length]);
                _logger.LogInfo($"Saved print-job {printJob.IdempotencyToken} to {tempFilePath}");
            }
            else
            {
                // Shared failure rule: with PageOrderAbortOnError the whole order is closed, so
                // its remaining pages are dropped on arrival. Otherwise this page counts as
                // handled and the order moves on to the next index. With no open order, both
                // branches leave the context null.
                if (printJob.Options.PageOrderAbortOnError)
                {
                    if (_orderedPrintJobContext is not null)
                    {
                        _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                    }
                    _orderedPrintJobContext = null;
                }
                else
                {
                    _orderedPrintJobContext?.IncrementIndex();
                }

                // SendPrintFailed is async void and not awaited, so the report is sent while the
                // steps below continue.
                SendPrintFailed(printJob, "print-job contains invalid url-data");
                _logger.LogError($"print-job {printJob.IdempotencyToken} contains invalid url-data: {printJob.File}");
                // Lets a page that was waiting behind this failed one proceed.
                await PrintNextDeferredAsync();
                return;
            }
        }
        else
        {
            // Anything that is not a data URL must parse as an absolute URI.
            if (Uri.TryCreate(printJob.File, UriKind.Absolute, out var uri))
            {
                // Only https downloads are accepted; http, file and other schemes are rejected
                // here.
                if (uri.Scheme != Uri.UriSchemeHttps)
                {
                    if (printJob.Options.PageOrderAbortOnError)
                    {
                        if (_orderedPrintJobContext is not null)
                        {
                            _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                        }
                        _orderedPrintJobContext = null;
                    }
                    else
                    {
                        _orderedPrintJobContext?.IncrementIndex();
                    }

                    SendPrintFailed(printJob, "print-job contains invalid url protocol");
                    _logger.LogError($"print-job {printJob.IdempotencyToken} contains invalid url protocol: {printJob.File}");
                    await PrintNextDeferredAsync();
                    return;
                }

                // Only scheme and host must match the socket server URL; port and path are
                // ignored. Schemes are compared literally, so a socket URL given with a scheme
                // other than https never matches an https file URL.
                if (_websocketUri is null || !IsSameUriOrigin(_websocketUri, uri))
                {
                    if (printJob.Options.PageOrderAbortOnError)
                    {
                        if (_orderedPrintJobContext is not null)
                        {
                            _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                        }
                        _orderedPrintJobContext = null;
                    }
                    else
                    {
                        _orderedPrintJobContext?.IncrementIndex();
                    }

                    SendPrintFailed(printJob, "print-job contains unsafe url host");
                    _logger.LogError($"print-job {printJob.IdempotencyToken} contains unsafe url host: {printJob.File}");
                    await PrintNextDeferredAsync();
                    return;
                }

                // Network or status errors and timeouts of the download fail the job under the
                // same order rule.
                using var httpClient = new HttpClient();
                byte[] bytes;
                try
                {
                    bytes = await httpClient.GetByteArrayAsync(uri);
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
                {
                    if (printJob.Options.PageOrderAbortOnError)
                    {
                        if (_orderedPrintJobContext is not null)
                        {
                            _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                        }
                        _orderedPrintJobContext = null;
                    }
                    else
                    {
                        _orderedPrintJobContext?.IncrementIndex();
                    }

                    SendPrintFailed(printJob, "print-job download failed");
                    _logger.LogError($"print-job {printJob.IdempotencyToken} download failed: {printJob.File}", ex);
                    await PrintNextDeferredAsync();
                    return;
                }
                await File.WriteAllBytesAsync(tempFilePath, bytes);
                _logger.LogInfo($"Saved print-job {printJob.IdempotencyToken} to {tempFilePath}");
            }
            else
            {
                if (printJob.Options.PageOrderAbortOnError)
                {
                    if (_orderedPrintJobContext is not null)
                    {
                        _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                    }
                    _orderedPrintJobContext = null;
                }
                else
                {
                    _orderedPrintJobContext?.IncrementIndex();
                }

                SendPrintFailed(printJob, "print-job contains invalid url");
                _logger.LogError($"print-job {printJob.IdempotencyToken} contains invalid url: {printJob.File}");
                await PrintNextDeferredAsync();
                return;
            }
        }

        // The success callback URL gets the same origin rule as the file. A mismatching or
        // unparsable URL is blanked instead of failing the job.
        if (!string.IsNullOrEmpty(printJob.Options.SuccessCallUrl))
        {
            if (Uri.TryCreate(printJob.Options.SuccessCallUrl, UriKind.Absolute, out var successCallUri))
            {
                if (_websocketUri is null || !IsSameUriOrigin(_websocketUri, successCallUri))
                {
                    // This changes the job's own options, so the converted request below carries
                    // the blank value.
                    printJob.Options.SuccessCallUrl = string.Empty;
                }
            }
            else
                printJob.Options.SuccessCallUrl = string.Empty;
        }

        // convert to print job request
        var request = new PrintJobRequest
        {
            FilePath = tempFilePath,
            FileName = printJob.FileName,

            SenderUid = printJob.SenderUid,
            ReceiverUid = printJob.ReceiverUid,

            Options = printJob.Options.ToPrintJobRequestOptions(),

            IdempotencyToken = printJob.IdempotencyToken,
            PrinterUid = printJob.PrinterUid
        };

        // The printer is looked up in the settings' full list, not in the _printers snapshot
        // reported to the server.
        var printer = _settingsManager.AllPrinters.FirstOrDefault(x => x.PrinterUid == printJob.PrinterUid);
        if (printer is null)
        {
            if (printJob.Options.PageOrderAbortOnError)
            {
                if (_orderedPrintJobContext is not null)
                {
                    _closedPrintJobContexts.Enqueue(_orderedPrintJobContext);
                }
                _orderedPrintJobContext = null;
            }
            else
            {
                _orderedPrintJobContext?.IncrementIndex();
            }

            // An unknown printer uid fails the job under the same order rule as a bad URL.
            _logger.LogWarning($"received print job for {printJob.PrinterUid}, but no such printer is known");
            SendPrintFailed(printJob, "no such printer");
            await PrintNextDeferredAsync();
            return;
        }

        var printWorkerPrintJob = new PrintWorkerPrintJob
        {
            Printer = printer,
            Request = request
        };

        // Printing happens elsewhere, keyed by idempotency token. Results come back through
        // SocketWorkerChannel as PrintJobSuccess, PrintJobFailed, PrintJobPageProgress or
        // PrintJobWarning.
        _channelManager.PrintQueue.Enqueue(printJob.IdempotencyToken, printWorkerPrintJob);

        // print_start here means queued for printing, not printed.
        SendPrintStarted(printJob);
        // Advancing after enqueuing makes the order's next page eligible in the following
        // PrintNextDeferredAsync call.
        _orderedPrintJobContext?.IncrementIndex();
        await PrintNextDeferredAsync();
    }

    /// <summary>
    /// Fire-and-forget report. It is dropped, not queued, when there is no connected client or no
    /// sender uid to address it to. Exceptions are caught inside, because an async void method has
    /// no caller to receive them.
    /// </summary>
    private async void SendPrintStarted(SocketPrintJob printJob)
    {
        try
        {
            if (_client is null || !_client.Connected)
                return;

            if (string.IsNullOrEmpty(printJob.SenderUid))
                return;

            var message = new SocketPrintStarted
            {
                FileName = printJob.FileName,
                IdempotencyToken = printJob.IdempotencyToken,
                SenderUid = printJob.SenderUid,
                ReceiverUid = printJob.ReceiverUid
            };

            // Every report uses the same push_instance shape: target uid, event name, payload.
            await _client.EmitAsync("push_instance", [printJob.SenderUid, "print_start", message])
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"SendPrintStarted failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Overload used by PrintAsync's own rejections, with a fixed message describing the reason.
    /// </summary>
    private async void SendPrintFailed(SocketPrintJob printJob, string message)
    {
        try
        {
            if (_client is null || !_client.Connected)
                return;

            if (string.IsNullOrEmpty(printJob.SenderUid))
                return;

            var failure = new SocketPrintFailure
            {
                FileName = printJob.FileName,
                IdempotencyToken = printJob.IdempotencyToken,
                Message = message,
                SenderUid = printJob.SenderUid,
                ReceiverUid = printJob.ReceiverUid
            };

            await _client.EmitAsync("push_instance", [printJob.SenderUid, "print_fail", failure])
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"SendPrintFailed failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Overload for failures that the print pipeline reports back through the channel.
    /// </summary>
    private async void SendPrintFailed(PrintJobFailed printJobFailed)
    {
        try
        {
            if (_client is null || !_client.Connected)
                return;

            if (string.IsNullOrEmpty(printJobFailed.SenderUid))
                return;

            var failure = new SocketPrintFailure
            {
                FileName = printJobFailed.FileName,
                IdempotencyToken = printJobFailed.IdempotencyToken,
                Message = printJobFailed.Message,
                SenderUid = printJobFailed.SenderUid,
                ReceiverUid = printJobFailed.ReceiverUid
            };

            await _client.EmitAsync("push_instance", [printJobFailed.SenderUid, "print_fail", failure])
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"SendPrintFailed failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Relays a completed job to its sender as print_success, under the same connection and sender
    /// checks.
    /// </summary>
    private async void SendPrintSuccess(PrintJobSuccess printJobSuccess)
    {
        try
        {
            if (_client is null || !_client.Connected)
                return;

            if (string.IsNullOrEmpty(printJobSuccess.SenderUid))
                return;

            var success = new SocketPrintSuccess
            {
                FileName = printJobSuccess.FileName,
                IdempotencyToken = printJobSuccess.IdempotencyToken,
                SenderUid = printJobSuccess.SenderUid,
                ReceiverUid = printJobSuccess.ReceiverUid
            };

            await _client.EmitAsync("push_instance", [printJobSuccess.SenderUid, "print_success", success])
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"SendPrintSuccess failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Relays one printed page of a job as print_page_progress. Unlike the other reports, it logs
    /// before emitting.
    /// </summary>
    private async void SendPrintPageProgress(PrintJobPageProgress pageProgress)
    {
        try
        {
            if (_client is null || !_client.Connected)
                return;

            if (string.IsNullOrEmpty(pageProgress.SenderUid))
                return;

            var progress = new SocketPrintJobPageProgress
            {
                FileName = pageProgress.FileName,
                IdempotencyToken = pageProgress.IdempotencyToken,
                SenderUid = pageProgress.SenderUid,
                ReceiverUid = pageProgress.ReceiverUid,
                PrinterUid = pageProgress.PrinterUid,
                PrintedPage = pageProgress.PrintedPage,
            };

            _logger.LogInfo($"Send print-page-progress {pageProgress.IdempotencyToken} to {pageProgress.SenderUid}, page {pageProgress.PrintedPage}");

            await _client.EmitAsync("push_instance", [pageProgress.SenderUid, "print_page_progress", progress])
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"SendPrintPageProgress failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Relays a printer warning, including its severity and pause flags, to the sender as
    /// print_warning.
    /// </summary>
    private async void SendPrintJobWarning(PrintJobWarning printJobWarning)
    {
        try
        {
            if (_client is null || !_client.Connected)
                return;

            if (string.IsNullOrEmpty(printJobWarning.SenderUid))
                return;

            var warning = new SocketPrintWarning
            {
                FileName = printJobWarning.FileName,
                IdempotencyToken = printJobWarning.IdempotencyToken,
                SenderUid = printJobWarning.SenderUid,
                ReceiverUid = printJobWarning.ReceiverUid,
                PrinterUid = printJobWarning.PrinterUid,
                Message = printJobWarning.Message,
                Severity = printJobWarning.Severity,
                Paused = printJobWarning.Paused,
                PausedAutomaticResume = printJobWarning.PausedAutomaticResume,
            };

            await _client.EmitAsync("push_instance", [warning.SenderUid, "print_warning", warning])
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"SendPrintJobWarning failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns false when the reference string is not an absolute URI. Otherwise it compares scheme
    /// and host, ignoring case, and ignores ports, so two URLs that differ only in port count as
    /// the same origin.
    /// </summary>
    private static bool IsSameUriOrigin(string serverUrl, Uri uri)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var serverUri))
            return false;

        var sameScheme = string.Equals(serverUri.Scheme, uri.Scheme, StringComparison.OrdinalIgnoreCase);
        var sameHost = string.Equals(serverUri.Host, uri.Host, StringComparison.OrdinalIgnoreCase);

        return sameScheme && sameHost;
    }

    /// <summary>
    /// Rebuilds the printer snapshot even while offline, so the next info response is current. It
    /// then broadcasts info_changed to the print room only when a room is set and the client is
    /// connected. The caller does not await it.
    /// </summary>
    private async void OnPrintersChanged(PrintersChanged printersChanged)
    {
        try
        {
            _printers = [.. printersChanged.Printers.Select(x => new SocketPrinterInfo
            {
                PrinterUid = x.PrinterUid,
                PrinterModel = x.PrinterModel,
                PrinterName = x.PrinterName,
                PrinterType = x.PrinterType,
                Extensions = x.Extensions,
                Info = new AdditionalPrinterInfo
                {
                    NativeDpiX = x.NativeDpiX,
                    NativeDpiY = x.NativeDpiY,
                    NativeWidth = x.NativeWidth,
                    NativeHeight = x.NativeHeight,
                    SupportsColor = x.SupportsColor
                },
            })];

            if (_printRoom is null || _client is null || !_client.Connected)
                return;

            var deviceInfo = GetCurrentSocketPrinterDeviceInfo();
            await _client.EmitAsync("push_instance", [_printRoom, "info_changed", deviceInfo]).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError($"OnPrintersChanged failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Returns null until a client has been created and the device uid is set. An info request
    /// answered before then sends a null payload.
    /// </summary>
    private SocketPrinterDeviceInfo? GetCurrentSocketPrinterDeviceInfo()
    {
        if (_deviceUid is null)
            return null;

        return new SocketPrinterDeviceInfo
        {
            DeviceUid = _deviceUid,
            IsPrinter = true,
            DeviceName = $"{Microsoft.Maui.Devices.DeviceInfo.Model}({Microsoft.Maui.Devices.DeviceInfo.Name})",
            AppId = AppId,
            AppVersion = Microsoft.Maui.ApplicationModel.AppInfo.VersionString,
            Os = PlatformHelpers.GetCurrentOsShortName(),
            OsVersion = Microsoft.Maui.Devices.DeviceInfo.Version.ToString(),
            Printer = [.. GetCurrentPrinterInfo()],
            Extensions = ["backup"]
        };
    }

    /// <summary>
    /// Stores the connection parameters used by origin checks and device info, builds a client on
    /// path /socket with the MessagePack serializer, and wires its handlers. It does not connect;
    /// the loop in ExecuteAsync does that on its next pass.
    /// </summary>
    private void CreateSocketClient(string websocketUri, string printRoom, string deviceUid)
    {
        _websocketUri = websocketUri;
        _deviceUid = deviceUid;
        _printRoom = printRoom;

        var socketIOOptions = new SocketIOOptions
        {
            Path = "/socket"
        };

        _client = new SocketIOClient.SocketIO(websocketUri, socketIOOptions)
        {
            Serializer = new SocketIOMessagePackSerializer()
        };

        // Handlers capture this local client and state rather than the fields. Events from a
        // replaced client therefore stay tied to that client and can be dropped through its
        // Obsolete flag.
        var client = _client;
        var state = new SocketClientState();
        _clientState = state;

        // The first value of a server_message is the command name, and the second is the command's
        // payload.
        _client.On("server_message", async response =>
        {
            await _serverMessageLock.WaitAsync().ConfigureAwait(false);
            try
            {
                var command = response.GetValue<string>();
                // A replaced client may still receive messages during its overlap period. Ignoring
                // them keeps a job from being handled by two clients.
                if (state.Obsolete)
                {
                    _logger.LogInfo($"Ignoring server_message '{command}' on obsolete socket client");
                    return;
                }

                switch (command)
                {
                    case "info":
                    {
                        // The info reply goes back to the uid that asked for it.
                        var senderUid = response.GetValue<string>(1);
                        var deviceInfo = GetCurrentSocketPrinterDeviceInfo();
                        await client.EmitAsync("push_instance", [senderUid, "info_response", deviceInfo]).ConfigureAwait(false);
                        break;
                    }
                    case "print":
                    {
                        // Deserialize print job payload
                        var printJob = response.GetValue<SocketPrintJob>(1);

                        // dedupe before entering any print/defer logic
                        if (!TryMarkPrintJobTokenSeen(printJob.IdempotencyToken))
                        {
                            _logger.LogWarning($"Ignoring duplicate print job {printJob.IdempotencyToken}, already received");
                            break;
                        }

                        // Printing runs inside the socket handler, so a download delays handling
                        // of this client's later messages until PrintAsync returns.
                        await PrintAsync(printJob).ConfigureAwait(false);
                        break;
                    }
                    case "restore_backup":
                    {
                        // Deserialize backup payload
                        var restoreBackup = response.GetValue<SocketRestoreBackup>(1);
                        _logger.LogInfo($"Worker received restore_backup command from {restoreBackup.SenderUid}");
                        _logger.LogInfo($"Worker received restore_backup json: {restoreBackup.BackupJson}");
                        // Apply restored settings
                        if (_settingsManager.RestoreSettingsFromJson(restoreBackup.BackupJson))
                        {
                            _logger.LogInfo($"Worker restored settings from restore_backup");
                            // Re-send device info to room to refresh remote state
                            var deviceInfo = GetCurrentSocketPrinterDeviceInfo();
                            // A successful restore can change printers and settings, so the
                            // refreshed device info is broadcast to the print room.
                            await client.EmitAsync("push_instance", [_printRoom, "info_changed", deviceInfo]).ConfigureAwait(false);
                        }
                        else
                        {
                            _logger.LogInfo($"Worker failed to restore settings from restore_backup");
                        }
                        break;
                    }
                    default:
                        _logger.LogInfo($"Worker unknown server_message command received: {command}");
                        break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError($"Worker failed to handle server_message command: {ex.Message}");
            }
            finally
            {
                _serverMessageLock.Release();
            }
        });

        // On connect, the client joins the print room and its own device uid. It then completes
        // ConnectionEstablished, which OnServerDataChanged waits on before retiring the old
        // client. On a reconnect the joins are re-emitted and TrySetResult does nothing.
        client.OnConnected += ThreadingHelpers.SafeRunAsyncEventHandlerNoArgs(
        async () =>
        {
            if (state.Obsolete)
                return;

            await client.EmitAsync("connect_instance", printRoom).ConfigureAwait(false);
            await client.EmitAsync("connect_instance", deviceUid).ConfigureAwait(false);
            state.ConnectionEstablished.TrySetResult();
        }, _logger);
    }

    /// <summary>
    /// Clears the fields first, so nothing new uses the old client. A new client is created only
    /// when URL, room and device uid are all present; otherwise the worker stays offline. The old
    /// client is marked obsolete at once, then disconnected and disposed in the background.
    /// </summary>
    private void OnServerDataChanged(ServerDataChanged serverDataChanged)
    {
        var obsoleteClient = _client;
        var obsoleteState = _clientState;
        _client = null;
        _clientState = null;

        if (serverDataChanged.ServerUrl is not null && serverDataChanged.PrintRoom is not null && serverDataChanged.DeviceUid is not null)
        {
            CreateSocketClient(serverDataChanged.ServerUrl, serverDataChanged.PrintRoom, serverDataChanged.DeviceUid);
        }

        if (obsoleteClient is not null)
        {
            // From here on, the old client's handlers ignore server messages, but it stays
            // connected through the overlap period.
            obsoleteState?.Obsolete = true;
            var newState = _clientState;
            // Do not hold up the worker loop while waiting for the new client or while disconnecting the
            // old one. The local instance is disposed exactly once below after its old registration is gone.
            _ = Task.Run(async () =>
            {
                try
                {
                    // newState is null when the new server data was incomplete; then only the
                    // fixed 20-second delay applies.
                    if (newState is not null)
                    {
                        var onlineTask = newState.ConnectionEstablished.Task;
                        if (await Task.WhenAny(onlineTask, Task.Delay(NewClientOnlineTimeout)) != onlineTask)
                            _logger.LogWarning($"new socket client did not come online within {NewClientOnlineTimeout}, disconnecting obsolete client anyway");
                    }

                    await Task.Delay(ObsoleteClientDisconnectDelay);
                }
                catch (Exception ex)
                {
                    _logger.LogError($"error while waiting for new socket client: {ex.Message}");
                }
                finally
                {
                    try
                    {
                        // The finally block ensures the old client is disposed even if the waiting
                        // above fails.
                        if (obsoleteClient.Connected)
                            await obsoleteClient.DisconnectAsync();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"failed to disconnect obsolete socket client: {ex.Message}");
                    }

                    obsoleteClient.Dispose();
                }
            });
        }
    }

    /// <summary>
    /// Starts the deferred-job timer loop, then alternates between starting the connect of the
    /// current client if it is not connected and handling one channel item. A client created by OnServerDataChanged
    /// is connected on the next pass of the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInfo("Socket Worker started");

        // When stoppingToken is cancelled, WaitForNextTickAsync throws OperationCanceledException,
        // which ends this background loop.
        _ = Task.Run(async () =>
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await _deferredPrintJobTimeoutTimer.WaitForNextTickAsync(stoppingToken);
                await _serverMessageLock.WaitAsync(stoppingToken);
                try
                {
                    await PrintNextDeferredAsync();
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Worker failed to release a deferred print job: {ex.Message}");
                }
                finally
                {
                    _serverMessageLock.Release();
                }
            }
        }, stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            // The connection check runs only at the top of each pass, before waiting for the next
            // channel item. The connect runs beside the loop, one at a time per client, so an
            // unreachable server does not hold up the channel items.
            if (_client is not null && !_client.Connected && _clientState is { Connecting: false } connectingState)
            {
                _logger.LogInfo("Socket Worker connecting to websocket");
                var connectingClient = _client;
                connectingState.Connecting = true;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await connectingClient.ConnectAsync(stoppingToken);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Socket Worker failed to connect: {ex.Message}");
                    }
                    finally
                    {
                        connectingState.Connecting = false;
                    }
                });
            }

            await _channelManager.SocketWorkerChannel.Reader.WaitToReadAsync(stoppingToken);
            var item = await _channelManager.SocketWorkerChannel.Reader.ReadAsync(stoppingToken);

            // Handlers other than OnServerDataChanged are async void and run without being
            // awaited, so the loop moves straight on to the next item.
            if (item is ServerDataChanged serverDataChanged)
                OnServerDataChanged(serverDataChanged);
            else if (item is PrintersChanged printersChanged)
                OnPrintersChanged(printersChanged);
            else if (item is PrintJobFailed printJobFailed)
                SendPrintFailed(printJobFailed);
            else if (item is PrintJobSuccess printJobSuccess)
                SendPrintSuccess(printJobSuccess);
            else if (item is PrintJobPageProgress pageProgress)
                SendPrintPageProgress(pageProgress);
            else if (item is PrintJobWarning printJobWarning)
                SendPrintJobWarning(printJobWarning);
            else
                await Task.Delay(100, stoppingToken);
        }

        _logger.LogInfo("Socket Worker stopped");
    }

    /// <summary>
    /// Disposes only the current client and the timer, and only once. Obsolete clients are disposed
    /// by their own background tasks in OnServerDataChanged.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        if (disposing)
        {
            _client?.Dispose();
            _deferredPrintJobTimeoutTimer.Dispose();
        }

        _disposed = true;
    }

    public override void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
        base.Dispose();
    }
}
