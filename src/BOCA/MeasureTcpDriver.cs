/*
 * Wraps the TCP driver to time connects, writes and reads. Each duration is recorded in a list
 * under the label connect, write or read. The average methods then summarize all entries, or the
 * entries with one label.
 */
using System.Diagnostics;

namespace BrineRex.BOCA;

public class MeasureTcpDriver : TcpDriver
{
    private readonly List<Tuple<string, long>> _statistics = [];
    
    /// <summary>
    /// When a connected client already exists, this skips the connect and records nothing.
    /// </summary>
    public override async Task ConnectAsync(string ipAddress, int port, CancellationToken cancellationToken = default)
    {
        // Do not force reconnects on each call. The driver keeps a single TcpClient/NetworkStream
        if (TcpClient == null || !TcpClient.Connected)
        {
            var sw = Stopwatch.StartNew();

            await base.ConnectAsync(ipAddress, port, cancellationToken);
            
            _statistics.Add(new Tuple<string, long>("connect", sw.ElapsedMilliseconds));
        }
    }
    
    /// <summary>
    /// Times only writes that return normally; without a connection it throws instead of writing.
    /// </summary>
    public override void Write(byte[] data)
    {
        if (TcpClient != null && TcpClient.Connected)
        {
            var sw = Stopwatch.StartNew();

            base.Write(data);
            
            _statistics.Add(new Tuple<string, long>("write", sw.ElapsedMilliseconds));
        }
        else throw new Exception("no connection to printer");
    }

    /// <summary>
    /// Returns an empty array, with no entry recorded, when there is no client, stream or
    /// connection. A read that throws adds no entry.
    /// </summary>
    public override async Task<byte[]> ReadAsync(int bufferSize, CancellationToken cancellationToken = default)
    {
        if (TcpClient == null || NetworkStream == null || !TcpClient.Connected)
        {
            return [];
        }
        
        var sw = Stopwatch.StartNew();
        var response = await base.ReadAsync(bufferSize, cancellationToken);
        
        _statistics.Add(new Tuple<string, long>("read", sw.ElapsedMilliseconds));
        return response;
    }

    /// <summary>
    /// Averages every entry whatever its label. Like the three below, it throws
    /// InvalidOperationException when no matching entry exists, e.g. asking for the read average
    /// before any read.
    /// </summary>
    public double GetAverageConnectionMilliseconds() => _statistics.Select(x => x.Item2).Average();
    public double GetAverageConnectMilliseconds() => _statistics.Where(x => x.Item1 == "connect").Select(x => x.Item2).Average();
    public double GetAverageReadMilliseconds() => _statistics.Where(x => x.Item1 == "read").Select(x => x.Item2).Average();
    public double GetAverageWriteMilliseconds() => _statistics.Where(x => x.Item1 == "write").Select(x => x.Item2).Average();
}
