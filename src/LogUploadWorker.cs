/*
 * A hosted BackgroundService whose ExecuteAsync loop builds the server log endpoint from
 * SettingsManager on every pass and hands it to ISqliteLogger for the upload. Cancelling the
 * host's stopping token ends the loop.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using BrineRex.Support;

namespace BrineRex;

public class LogUploadWorker : BackgroundService
{
    private readonly ISqliteLogger _sqliteLogger;
    private readonly ILogger<LogUploadWorker> _logger;
    private readonly SettingsManager _settingsManager;
    private readonly TimeSpan _uploadInterval;

    public LogUploadWorker(
        ISqliteLogger sqliteLogger,
        ILogger<LogUploadWorker> logger,
        SettingsManager settingsManager)
    {
        _sqliteLogger = sqliteLogger;
        _logger = logger;
        _settingsManager = settingsManager;
        _uploadInterval = TimeSpan.FromHours(2);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Wait a bit before starting to ensure other services are initialized
        await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Check if we have a server URL in settings
                if (!string.IsNullOrEmpty(_settingsManager.BaseUrl))
                {
                    // The endpoint is rebuilt on each pass, so changed settings apply to the next
                    // upload. An invalid string makes the Uri constructor throw, and the general
                    // catch logs that before the 15-minute retry.
                    var uploadUrl = new Uri(_settingsManager.BaseUrl + "/printapp/" +
                                            _settingsManager.DeviceUid + "/logs");

                    // Upload logs
                    await _sqliteLogger.UploadLogsToServerAsync(uploadUrl, stoppingToken);
                }

                // Wait for the next upload interval
                await Task.Delay(_uploadInterval, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // Task.Delay throws TaskCanceledException, a subclass of
                // OperationCanceledException, when the token fires. Catching it here lets shutdown
                // exit the loop instead of being logged as an error; an upload's own timeout goes
                // to the general catch and is retried.
                break;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in log upload service");

                // Wait a bit before retrying in case of error
                await Task.Delay(TimeSpan.FromMinutes(15), stoppingToken);
            }
        }
    }
}
