/*
 * Describes a log store that writes entries, and reads them in pages filtered by minimum level
 * (Warning unless another level is given). It can also clear entries, optionally by maximum age,
 * and upload them to a server endpoint.
 */
using Microsoft.Extensions.Logging;

namespace BrineRex.Support;

public interface ISqliteLogger
{
    Task LogAsync(LogLevel level, string message, Exception? exception = null,
        CancellationToken cancellationToken = default);

    Task<List<LogEntry>> GetLogsAsync(int limit = 20, int offset = 0, LogLevel? minLevel = LogLevel.Warning, CancellationToken cancellationToken = default);

    Task ClearLogsAsync(TimeSpan? maxAge = null, CancellationToken cancellationToken = default);

    Task<bool> UploadLogsToServerAsync(Uri serverEndpoint, CancellationToken cancellationToken = default);
}
