/*
 * Holds the channels shared by the GUI and the workers: the GUI channel (read by App), the socket
 * worker channel (read by SocketWorker) and the print queue (read by PrintWorker).
 */
using System.Collections.Concurrent;
using System.Threading.Channels;
using BrineRex.ChannelData;

namespace BrineRex.Support;

public class ChannelManager
{
    public Channel<IChannelData> GuiChannel { get; } = Channel.CreateUnbounded<IChannelData>();

    public Channel<IChannelData> SocketWorkerChannel { get; } = Channel.CreateUnbounded<IChannelData>();

    public PrintJobQueue PrintQueue { get; } = new();
}

/// <summary>
/// Jobs waiting for or in printing, keyed by idempotency token; a token already queued is not
/// queued again.
/// </summary>
public class PrintJobQueue
{
    private readonly Channel<PrintWorkerPrintJob> _pending = Channel.CreateUnbounded<PrintWorkerPrintJob>();
    private readonly ConcurrentDictionary<string, PrintWorkerPrintJob> _jobs = new();

    public event EventHandler? Changed;

    public IReadOnlyList<PrintWorkerPrintJob> Jobs => [.. _jobs.Values];

    public void Enqueue(string idempotencyToken, PrintWorkerPrintJob job)
    {
        if (!_jobs.TryAdd(idempotencyToken, job))
            return;

        _pending.Writer.TryWrite(job);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public ValueTask<PrintWorkerPrintJob> DequeueAsync(CancellationToken cancellationToken) =>
        _pending.Reader.ReadAsync(cancellationToken);

    public void Remove(string idempotencyToken)
    {
        if (_jobs.TryRemove(idempotencyToken, out _))
            Changed?.Invoke(this, EventArgs.Empty);
    }
}
