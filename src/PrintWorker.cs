/*
 * A hosted BackgroundService that takes jobs from the print queue one at a time, prints each
 * through PrintManager and puts page progress, warnings and the outcome (success, failure, or
 * interruption when the host stops mid-job) on the socket worker channel.
 */
using Microsoft.Extensions.Hosting;
using BrineRex.ChannelData;
using BrineRex.Support;

namespace BrineRex;

/// <summary>
/// Runs one loop for the life of the host: it waits on the print queue, prints the dequeued job to
/// completion before taking the next, and reports through the socket worker channel, so jobs never
/// overlap. A job stays in the queue's job list while it prints and leaves it only in the finally
/// step, which fires the queue's Changed event. Every channel write goes through Send, which logs a
/// refused write instead of throwing, so a reporting problem does not end the loop.
/// </summary>
public class PrintWorker : BackgroundService
{
    private readonly ChannelManager _channelManager;
    private readonly PrintManager _printManager;
    private readonly ISqliteLogger _logger;

    public PrintWorker(ChannelManager channelManager, PrintManager printManager, ISqliteLogger logger)
    {
        _channelManager = channelManager;
        _printManager = printManager;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            PrintWorkerPrintJob job;
            try
            {
                // Cancelling stoppingToken during this wait ends the read with
                // OperationCanceledException, which leaves the loop without touching any job.
                job = await _channelManager.PrintQueue.DequeueAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                break;
            }

            var request = job.Request;
            try
            {
                // The first callback turns each printed page into a progress message whose ids
                // come from the callback's own request argument; the second forwards whatever
                // message PrintManager hands it straight to the channel.
                var result = await _printManager.PrintDocumentAsync(job.Printer, request,
                    (printed, page) => Send(new PrintJobPageProgress
                    {
                        FileName = printed.FileName,
                        SenderUid = printed.SenderUid,
                        ReceiverUid = printed.ReceiverUid,
                        PrinterUid = printed.PrinterUid,
                        IdempotencyToken = printed.IdempotencyToken,
                        PrintedPage = page
                    }),
                    Send);

                // Checked before the result, so a stop during printing reports an interruption
                // even when the result says success or failure.
                if (stoppingToken.IsCancellationRequested)
                    Send(new PrintJobInterrupted
                    {
                        FileName = request.FileName,
                        SenderUid = request.SenderUid,
                        ReceiverUid = request.ReceiverUid,
                        IdempotencyToken = request.IdempotencyToken,
                        Message = "print worker stopped"
                    });
                else if (result.Failed)
                    SendFailed(request, result.FailedReason ?? "print failed");
                else
                    Send(new PrintJobSuccess
                    {
                        FileName = request.FileName,
                        SenderUid = request.SenderUid,
                        ReceiverUid = request.ReceiverUid,
                        IdempotencyToken = request.IdempotencyToken
                    });
            }
            catch (Exception e)
            {
                // A thrown error is logged with the token and then reported as a failure carrying
                // the exception message, so it ends in an outcome message instead of ending the
                // loop.
                _logger.LogError($"print job {request.IdempotencyToken} failed", e);
                SendFailed(request, e.Message);
            }
            finally
            {
                // Runs after every outcome, an exception included, so the same token can be queued
                // again afterwards.
                _channelManager.PrintQueue.Remove(request.IdempotencyToken);
            }
        }
    }

    private void SendFailed(PrintJobRequest request, string message) =>
        Send(new PrintJobFailed
        {
            FileName = request.FileName,
            SenderUid = request.SenderUid,
            ReceiverUid = request.ReceiverUid,
            IdempotencyToken = request.IdempotencyToken,
            Message = message
        });

    private void Send(IChannelData data)
    {
        if (!_channelManager.SocketWorkerChannel.Writer.TryWrite(data))
            _logger.LogError($"channel write failed, type: {data.GetType().Name}");
    }
}
