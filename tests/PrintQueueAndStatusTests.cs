/*
 * Checks that the print queue keeps a single job per idempotency token and that the BOCA status
 * helpers sort status bytes and responses. Job builds a minimal job whose only varying field is
 * the token, so queue behaviour depends on that token alone.
 */
using BrineRex.BOCA;
using BrineRex.ChannelData;
using BrineRex.Support;
using Xunit;

namespace BrineRex.Tests;

public class PrintQueueAndStatusTests
{
    /// <summary>
    /// Only the token differs between jobs; the request and printer values just need to be complete
    /// enough to construct.
    /// </summary>
    static PrintWorkerPrintJob Job(string token) => new()
    {
        Request = new PrintJobRequest
        {
            FilePath = "a.pdf", FileName = "a.pdf", SenderUid = "s", ReceiverUid = "r",
            PrinterUid = "p", IdempotencyToken = token, Options = new PrintJobRequestOptions
            {
                PageProgress = false, MonochromeAa = "auto", ResizeMode = "center", OverrideWidth = null,
                OverrideHeight = null, SuccessCallUrl = "", DualSidePrint = false
            }
        },
        Printer = new ZebraCardPrinter
        {
            PrinterUid = "p", DriverFactory = new TcpDriverFactory("127.0.0.1", 9100),
            DpiX = 203, DpiY = 203, NativeWidth = 812, NativeHeight = 1218, OffsetX = 0, OffsetY = 0
        }
    };

    [Fact]
    public async Task QueueKeepsOneJobPerIdempotencyToken()
    {
        var queue = new ChannelManager().PrintQueue;
        // The second "t1" enqueue is a duplicate and must not add a job, so the count stays at
        // two.
        queue.Enqueue("t1", Job("t1"));
        queue.Enqueue("t1", Job("t1"));
        queue.Enqueue("t2", Job("t2"));

        Assert.Equal(2, queue.Jobs.Count);
        // Dequeuing returns the first-enqueued job. The test expects the job to stay listed in
        // Jobs until Remove is called for its token.
        Assert.Equal("t1", (await queue.DequeueAsync(CancellationToken.None)).Request.IdempotencyToken);
        queue.Remove("t1");
        Assert.Single(queue.Jobs);
    }

    [Fact]
    public void StatusBytesSortIntoTheirGroups()
    {
        Assert.True(((byte)BocaStatus.Ready).IsReady());
        Assert.False(((byte)BocaStatus.Busy).IsReady());
        Assert.True(((byte)BocaStatus.PaperJam).IsPaperJam());
        Assert.True(((byte)BocaStatus.OutOfPaper).IsOutOfPaper());
        // The test expects the first two-byte response to count as a status reply, while a
        // different second byte or an empty array does not.
        Assert.True(new byte[] { 0x11, 0x06 }.ValidBocaStatusResponse());
        Assert.False(new byte[] { 0x11, 0x07 }.ValidBocaStatusResponse());
        Assert.False(Array.Empty<byte>().ValidBocaStatusResponse());
    }
}
