/*
 * Runs the app's three background workers (socket, print and log upload), each in its own generic
 * host, and connects them to the GUI through the shared channels. When the window is created, each
 * host is started with its own cancellation source, and the app quits as soon as any host task
 * ends. On start, PDFium is initialised, saved server data is sent to the socket worker if a
 * stored direct URL passes the check, and a loop begins reading the GUI channel. That loop turns
 * each print request into a queued print job for a known printer, or sends a failure back through
 * the socket worker channel.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using BrineRex.ChannelData;
using BrineRex.Support;

namespace BrineRex;

public partial class App : IDisposable
{
	private readonly ISqliteLogger _logger;

	/// <summary>
	/// These are static so that the static QuitAll can cancel the hosts without an App instance.
	/// </summary>
	private static Task _socketWorkerHostTask;
	private static Task _printWorkerHostTask;
	private static Task _logUploadWorkerHostTask;

	private static CancellationTokenSource _socketWorkerCts;
	private static CancellationTokenSource _printWorkerCts;
	private static CancellationTokenSource _logUploadCts;

	private readonly ChannelManager _channelManager;
	private readonly SettingsManager _settingsManager;

	/// <summary>
	/// A non-null value marks the GUI channel reader as started, and a second start attempt throws.
	/// </summary>
	private CancellationTokenSource _channelReaderCts;
	private bool _disposed;

	public App(ISqliteLogger logger, ChannelManager channelManager, SettingsManager settingsManager)
	{
		_logger = logger;
		_channelManager = channelManager;
		_settingsManager = settingsManager;

		InitializeComponent();
	}

	private void OnLoaded()
	{
		// Server data is pushed only when a DirectUrl preference exists and CheckDirectUrl accepts
		// it, but the channel reader starts either way.
		if (Preferences.ContainsKey("DirectUrl"))
		{
			string urlString = Preferences.Get("DirectUrl", "");
			if (_settingsManager.CheckDirectUrl(urlString, true))
				OnConnectionInfoInitialized();
		}

		StartChannelReading();
	}

	private void OnConnectionInfoInitialized()
	{
		var serverDataChanged = new ServerDataChanged
		{
			ServerUrl = _settingsManager.BaseUrl,
			PrintRoom = _settingsManager.PrintRoom,
			DeviceUid = _settingsManager.DeviceUid
		};

		// TryWrite does not wait for space in the channel, so a write that cannot happen
		// immediately is only logged and never retried.
		if (!_channelManager.SocketWorkerChannel.Writer.TryWrite(serverDataChanged))
			_logger.LogError("channel write failed, type: ServerDataChanged");
	}

	private void StartChannelReading()
	{
		if (_channelReaderCts is not null)
			throw new Exception("channel reader already started");

		_channelReaderCts = new CancellationTokenSource();
		// The returned task is discarded, and the loop runs in the background until
		// _channelReaderCts is cancelled.
		_ = ReadFromChannelAsync(_channelReaderCts.Token);
	}

	private async Task ReadFromChannelAsync(CancellationToken cancellationToken)
	{
		while (!cancellationToken.IsCancellationRequested)
		{
			await _channelManager.GuiChannel.Reader.WaitToReadAsync(cancellationToken);

			// Items on the GUI channel that are not PrintJobRequest are read and dropped.
			if (await _channelManager.GuiChannel.Reader.ReadAsync(cancellationToken)
				 is not PrintJobRequest printJobRequest)
				continue;

			Print(printJobRequest);
		}
	}

	private void Print(PrintJobRequest printJob)
	{
		// Printers are matched by PrinterUid, and the first one wins if several share a UID. A job
		// whose UID is missing from AllPrinters goes to the failure path.
		IPrinter printer = _settingsManager.AllPrinters.FirstOrDefault(x => x.PrinterUid == printJob.PrinterUid);

		if (printer is null)
		{
			_logger.LogWarning(
				$"received print job for {printJob.PrinterUid}, but no such printer is known");
			SendPrintFailed(printJob, "no such printer");
			return;
		}

		var printWorkerPrintJob = new PrintWorkerPrintJob
		{
			Request = printJob,
			Printer = printer
		};

		// Queued jobs are keyed by the request's idempotency token.
		_channelManager.PrintQueue.Enqueue(
			printWorkerPrintJob.Request.IdempotencyToken,
			printWorkerPrintJob);
	}

	private void SendPrintFailed(PrintJobRequest printJob, string errorMessage)
	{
		// The request's identifying fields are copied, so the failure can be matched to the
		// original job by its idempotency token.
		var printJobFailed = new PrintJobFailed
		{
			FileName = printJob.FileName,
			SenderUid = printJob.SenderUid,
			ReceiverUid = printJob.ReceiverUid,
			IdempotencyToken = printJob.IdempotencyToken,
			Message = errorMessage
		};

		if (!_channelManager.SocketWorkerChannel.Writer.TryWrite(printJobFailed))
			_logger.LogError("channel write failed, type: PrintJobFailed");
	}

	protected override Window CreateWindow(IActivationState activationState)
	{
		// ChannelManager and SettingsManager are the shared MauiProgram instances, so the GUI and
		// every worker use the same channels and settings. Each host registers its own
		// SqliteLogger.
		var hostBuilder = Host.CreateApplicationBuilder();
		hostBuilder.Services.AddSingleton(MauiProgram.ChannelManager);
		hostBuilder.Services.AddSingleton(MauiProgram.SettingsManager);
		hostBuilder.Services.AddSingleton<ISqliteLogger, SqliteLogger>();
		hostBuilder.Services.AddHostedService<SocketWorker>();
		LoggingConfiguration.ConfigureLogging(hostBuilder.Logging);
		IHost host = hostBuilder.Build();

		_socketWorkerCts = new CancellationTokenSource();
		_socketWorkerHostTask = host.RunAsync(_socketWorkerCts.Token);
		// The continuation runs however the host task ended (completed, faulted or cancelled) and
		// calls Quit on the UI synchronization context.
		_socketWorkerHostTask.ContinueWith(_ => Quit(), TaskScheduler.FromCurrentSynchronizationContext());

		var printWorkerHostBuilder = Host.CreateApplicationBuilder();
		printWorkerHostBuilder.Services.AddSingleton(MauiProgram.ChannelManager);
		printWorkerHostBuilder.Services.AddSingleton<PrintManager>();
		printWorkerHostBuilder.Services.AddSingleton<ISqliteLogger, SqliteLogger>();
		printWorkerHostBuilder.Services.AddHostedService<PrintWorker>();
		LoggingConfiguration.ConfigureLogging(printWorkerHostBuilder.Logging);
		IHost printWorkerHost = printWorkerHostBuilder.Build();

		_printWorkerCts = new CancellationTokenSource();
		_printWorkerHostTask = printWorkerHost.RunAsync(_printWorkerCts.Token);
		_printWorkerHostTask.ContinueWith(_ => Quit(), TaskScheduler.FromCurrentSynchronizationContext());

		var logUploadWorkerHostBuilder = Host.CreateApplicationBuilder();
		logUploadWorkerHostBuilder.Services.AddSingleton(MauiProgram.SettingsManager);
		logUploadWorkerHostBuilder.Services.AddSingleton<ISqliteLogger, SqliteLogger>();
		logUploadWorkerHostBuilder.Services.AddHostedService<LogUploadWorker>();
		LoggingConfiguration.ConfigureLogging(logUploadWorkerHostBuilder.Logging);
		IHost logUploadWorkerHost = logUploadWorkerHostBuilder.Build();

		_logUploadCts = new CancellationTokenSource();
		_logUploadWorkerHostTask = logUploadWorkerHost.RunAsync(_logUploadCts.Token);
		_logUploadWorkerHostTask.ContinueWith(_ => Quit(), TaskScheduler.FromCurrentSynchronizationContext());

		return new Window(new AppShell());
	}

	/// <summary>
	/// Cancels each host that was started and whose task is not already cancelled, then quits the
	/// current application.
	/// </summary>
	public static void QuitAll()
	{
		if (_socketWorkerHostTask is not null
		    && !_socketWorkerHostTask.IsCanceled
		    && _socketWorkerCts is not null)
			_socketWorkerCts.Cancel();

		if (_printWorkerHostTask is not null
		    && !_printWorkerHostTask.IsCanceled
		    && _printWorkerCts is not null)
			_printWorkerCts.Cancel();

		if (_logUploadWorkerHostTask is not null
		    && !_logUploadWorkerHostTask.IsCanceled
		    && _logUploadCts is not null)
			_logUploadCts.Cancel();

		Current?.Quit();
	}

	protected override void OnStart()
	{
		// PDFium is initialised here and released in CleanUp.
		PDFiumCore.fpdfview.FPDF_InitLibrary();
		OnLoaded();
		base.OnStart();
	}

	protected override void CleanUp()
	{
		PDFiumCore.fpdfview.FPDF_DestroyLibrary();
		base.CleanUp();
	}

	/// <summary>
	/// Only the reader's cancellation source is disposed, and _disposed makes repeated calls do
	/// nothing.
	/// </summary>
	protected virtual void Dispose(bool disposing)
	{
		if (_disposed)
			return;

		if (disposing)
			_channelReaderCts?.Dispose();

		_disposed = true;
	}

	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
