/*
 * Stores log entries in a SQLite file in the app data folder and mirrors each one to the
 * ILogger. Entries are read back newest first and uploaded to the server as JSON.
 */
using System.Net.Http.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace BrineRex.Support;

/// <summary>
/// Every log call goes first to the injected ILogger and then into a logs table, opening a new
/// connection per call; the table is created on demand by each open, so no setup call has to come
/// first. GetLogsAsync pages through rows newest first by id, ClearLogsAsync deletes by age, and
/// UploadLogsToServerAsync sends every stored row read through GetLogsAsync. The extension methods
/// are synchronous wrappers that wait for the insert, and LoggingConfiguration sets up a
/// single-line console provider for Microsoft.Extensions.Logging.
/// </summary>
public class LogEntry
{
    public long Id { get; set; }
    public DateTime Timestamp { get; set; }
    public LogLevel Level { get; set; }
    public string Message { get; set; } = string.Empty;
    public string? Exception { get; set; }
}

public class SqliteLogger : ISqliteLogger
{
    /// <summary>
    /// IF NOT EXISTS lets this run on every open; timestamp holds round-trip ISO text and level
    /// holds the LogLevel as its integer.
    /// </summary>
    private const string Schema = """
        CREATE TABLE IF NOT EXISTS logs (
            id INTEGER PRIMARY KEY AUTOINCREMENT,
            timestamp TEXT NOT NULL,
            level INTEGER NOT NULL,
            message TEXT NOT NULL,
            exception TEXT
        )
        """;

    private readonly ILogger<SqliteLogger> _logger;
    private readonly string _connectionString;

    public SqliteLogger(ILogger<SqliteLogger> logger)
    {
        _logger = logger;
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = Path.Combine(FileSystem.AppDataDirectory, "logs.db")
        }.ToString();
    }

    /// <summary>
    /// Each caller owns and disposes the returned connection; running the schema here means the
    /// first call on a fresh file creates the table.
    /// </summary>
    private async Task<SqliteConnection> OpenAsync(CancellationToken cancellationToken)
    {
        var connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync(cancellationToken);
        var create = connection.CreateCommand();
        create.CommandText = Schema;
        await create.ExecuteNonQueryAsync(cancellationToken);
        return connection;
    }

    public async Task LogAsync(LogLevel level, string message, Exception? exception = null,
        CancellationToken cancellationToken = default)
    {
        // Mirrored before the insert, so the ILogger sees the entry even when the database write
        // throws; the ILogger's minimum level does not filter what is stored.
        _logger.Log(level, exception, "{Message}", message);

        await using var connection = await OpenAsync(cancellationToken);
        var insert = connection.CreateCommand();
        insert.CommandText = "INSERT INTO logs (timestamp, level, message, exception) VALUES ($timestamp, $level, $message, $exception)";
        // UTC in the O format gives fixed-width text whose string order matches time order, which
        // the deletion in ClearLogsAsync depends on.
        insert.Parameters.AddWithValue("$timestamp", DateTime.UtcNow.ToString("O"));
        insert.Parameters.AddWithValue("$level", (int)level);
        insert.Parameters.AddWithValue("$message", message);
        // The cast to object lets the null-coalescing pick DBNull, so SQL NULL is stored when no
        // exception is given.
        insert.Parameters.AddWithValue("$exception", (object?)exception?.ToString() ?? DBNull.Value);
        await insert.ExecuteNonQueryAsync(cancellationToken);
    }

    public async Task<List<LogEntry>> GetLogsAsync(int limit = 20, int offset = 0, LogLevel? minLevel = LogLevel.Warning,
        CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var select = connection.CreateCommand();
        select.CommandText = "SELECT id, timestamp, level, message, exception FROM logs WHERE level >= $minLevel ORDER BY id DESC LIMIT $count OFFSET $offset";
        // A null minLevel becomes Trace, the lowest level, so every row matches; the default
        // Warning keeps only rows at Warning and above.
        select.Parameters.AddWithValue("$minLevel", (int)(minLevel ?? LogLevel.Trace));
        select.Parameters.AddWithValue("$count", limit);
        select.Parameters.AddWithValue("$offset", offset);

        var logs = new List<LogEntry>();
        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // RoundtripKind reads the stored Z suffix as UTC, and ToLocalTime then converts to the
            // device's time zone, so callers see local times.
            logs.Add(new LogEntry
            {
                Id = reader.GetInt64(0),
                Timestamp = DateTime.Parse(reader.GetString(1), null, System.Globalization.DateTimeStyles.RoundtripKind).ToLocalTime(),
                Level = (LogLevel)reader.GetInt32(2),
                Message = reader.GetString(3),
                Exception = reader.IsDBNull(4) ? null : reader.GetString(4)
            });
        }

        return logs;
    }

    public async Task ClearLogsAsync(TimeSpan? maxAge = null, CancellationToken cancellationToken = default)
    {
        await using var connection = await OpenAsync(cancellationToken);
        var delete = connection.CreateCommand();
        delete.CommandText = "DELETE FROM logs WHERE timestamp < $before";
        // Strings are compared, not dates: with a maxAge of one hour, rows stamped more than an
        // hour before now sort lower and are deleted; with no maxAge the bound is the text of the
        // largest DateTime, which every stored stamp sorts below, so all rows go.
        delete.Parameters.AddWithValue("$before", maxAge is null ? DateTime.MaxValue.ToString("O") : (DateTime.UtcNow - maxAge.Value).ToString("O"));
        await delete.ExecuteNonQueryAsync(cancellationToken);
    }

    /// <summary>
    /// Posts the stored entries of every level as a JSON array. A refused or failed request is
    /// logged and gives false.
    /// </summary>
    public async Task<bool> UploadLogsToServerAsync(Uri serverEndpoint, CancellationToken cancellationToken = default)
    {
        // Only HttpRequestException is caught below; a database error or a cancelled token leaves
        // the method as an exception.
        try
        {
            // int.MaxValue as limit and null as minLevel make this read every row, newest first.
            var logs = await GetLogsAsync(int.MaxValue, 0, null, cancellationToken);
            using var client = new HttpClient();
            using var response = await client.PostAsJsonAsync(serverEndpoint, logs, cancellationToken);
            // A non-success status is logged at Warning through the ILogger only, so it is not
            // written to the table.
            if (response.IsSuccessStatusCode)
                return true;

            _logger.LogWarning("log upload to {Endpoint} refused: {Status}", serverEndpoint, response.StatusCode);
            return false;
        }
        catch (HttpRequestException e)
        {
            _logger.LogWarning(e, "log upload to {Endpoint} failed", serverEndpoint);
            return false;
        }
    }
}

/// <summary>
/// The short logging calls the app makes; each stores its entry before it returns.
/// </summary>
public static class SqliteLoggerExtensions
{
    /// <summary>
    /// GetAwaiter().GetResult() blocks the caller until the row is written and rethrows the
    /// insert's own exception rather than an AggregateException.
    /// </summary>
    public static void LogInfo(this ISqliteLogger logger, string message) =>
        logger.LogAsync(LogLevel.Information, message).GetAwaiter().GetResult();

    public static void LogWarning(this ISqliteLogger logger, string message, Exception? exception = null) =>
        logger.LogAsync(LogLevel.Warning, message, exception).GetAwaiter().GetResult();

    public static void LogError(this ISqliteLogger logger, string message, Exception? exception = null) =>
        logger.LogAsync(LogLevel.Error, message, exception).GetAwaiter().GetResult();

    public static void LogCritical(this ISqliteLogger logger, string message, Exception? exception = null) =>
        logger.LogAsync(LogLevel.Critical, message, exception).GetAwaiter().GetResult();
}

public static class LoggingConfiguration
{
    public static void ConfigureLogging(ILoggingBuilder logging)
    {
        // Clearing first removes the default providers, leaving single-line console output as the
        // only sink; Information as minimum drops Debug and Trace from the console, while LogAsync
        // still stores them.
        logging.ClearProviders();
        logging.AddSimpleConsole(options => options.SingleLine = true);
        logging.SetMinimumLevel(LogLevel.Information);
    }
}
