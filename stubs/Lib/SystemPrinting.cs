/*
 * Stand-in for the Windows print spooler API (System.Printing). Queues come from the setting
 * BRINEREX_SPOOLER_QUEUES ("name:dpi:width:height" entries split by ';', sizes in 1/96 inch; the
 * first is the default). AddJob copies the submitted XPS file and its print ticket into
 * BRINEREX_SPOOLER_DIR/<queue>/.
 */
using System.Globalization;
using System.Text.Json;

namespace System.Printing;

public class PrintSystemException(string message) : Exception(message);

public enum PageQualitativeResolution { Default, Draft, Normal, High, Other }
public enum OutputColor { Unknown, Color, Grayscale, Monochrome }

public sealed class PageResolution(int x, int y)
{
    public int? X { get; } = x;
    public int? Y { get; } = y;
    public PageQualitativeResolution QualitativeResolution { get; init; } = PageQualitativeResolution.Normal;
}

public sealed class PageMediaSize(double width, double height)
{
    public double? Width { get; } = width;
    public double? Height { get; } = height;
}

public sealed class PrintTicket
{
    public PageResolution? PageResolution { get; set; }
    public PageMediaSize? PageMediaSize { get; set; }
    public int? PageScalingFactor { get; set; }
    public OutputColor? OutputColor { get; set; }
}

public sealed class PrintCapabilities
{
    public List<PageResolution> PageResolutionCapability { get; } = [];
    /// <summary>
    /// Output colour is always monochrome here, whatever the queue. The real class reports the
    /// printer's own colour capabilities.
    /// </summary>
    public List<OutputColor> OutputColorCapability { get; } = [OutputColor.Monochrome];
}

public sealed class PrintJobSettings
{
    public string? Description { get; set; }
}

public sealed class PrintSystemJobInfo
{
    public required string Name { get; init; }
    public bool IsInError { get; init; }
}

public sealed class PrintQueue : IDisposable
{
    internal int Dpi { get; init; }
    internal double Width { get; init; }
    internal double Height { get; init; }

    public required string Name { get; init; }
    public string FullName => Name;
    public PrintJobSettings CurrentJobSettings { get; } = new();
    public PrintTicket? UserPrintTicket => null;
    public PrintTicket DefaultPrintTicket => new()
    {
        PageResolution = new PageResolution(Dpi, Dpi),
        PageMediaSize = Width > 0 ? new PageMediaSize(Width, Height) : null,
    };

    public PrintCapabilities GetPrintCapabilities()
    {
        var capabilities = new PrintCapabilities();
        capabilities.PageResolutionCapability.Add(new PageResolution(Dpi, Dpi) { QualitativeResolution = PageQualitativeResolution.High });
        return capabilities;
    }

    /// <summary>
    /// The real AddJob hands the job to the Windows spooler. Here the fastCopy argument is ignored,
    /// and the returned job never reports an error.
    /// </summary>
    public PrintSystemJobInfo AddJob(string jobName, string documentPath, bool fastCopy, PrintTicket ticket)
    {
        var folder = Path.Combine(Environment.GetEnvironmentVariable("BRINEREX_SPOOLER_DIR") ?? Path.GetTempPath(), Name);
        Directory.CreateDirectory(folder);
        File.Copy(documentPath, Path.Combine(folder, jobName + ".xps"), true);
        File.WriteAllText(Path.Combine(folder, jobName + ".ticket.json"), JsonSerializer.Serialize(new
        {
            CurrentJobSettings.Description,
            ticket.PageResolution?.X,
            ticket.PageResolution?.Y,
            ticket.PageMediaSize?.Width,
            ticket.PageMediaSize?.Height,
            ticket.PageScalingFactor,
        }));
        return new PrintSystemJobInfo { Name = jobName };
    }

    public void Dispose() { }
}

public class PrintServer : IDisposable
{
    readonly string? _machine;

    public PrintServer(string machine) => _machine = machine;
    protected PrintServer() { }

    bool _disposed;

    public PrintQueue GetPrintQueue(string name) =>
        _disposed ? throw new ObjectDisposedException(nameof(PrintServer))
        : LocalPrintServer.Queues.FirstOrDefault(q => q.Name == (_machine is null ? name : _machine + @"\" + name))
        ?? throw new PrintSystemException($"no print queue {name}");

    public void Dispose() => _disposed = true;
}

public sealed class LocalPrintServer : PrintServer
{
    internal static List<PrintQueue> Queues =>
        (Environment.GetEnvironmentVariable("BRINEREX_SPOOLER_QUEUES") ?? "")
        .Split(';', StringSplitOptions.RemoveEmptyEntries)
        .Select(entry => entry.Split(':'))
        .Select(f => new PrintQueue
        {
            Name = f[0],
            Dpi = f.Length > 1 ? int.Parse(f[1], CultureInfo.InvariantCulture) : 600,
            Width = f.Length > 3 ? double.Parse(f[2], CultureInfo.InvariantCulture) : 0,
            Height = f.Length > 3 ? double.Parse(f[3], CultureInfo.InvariantCulture) : 0,
        })
        .ToList();

    public static PrintQueue? GetDefaultPrintQueue() => Queues.FirstOrDefault();
}
