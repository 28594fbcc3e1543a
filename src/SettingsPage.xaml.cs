/*
 * Runs the settings screen's code-behind. Each server action builds a per-device URI from the
 * settings manager's BaseUrl and DeviceUid, hands the work to the settings manager or logger, and
 * reports the result in a German alert. Accepting or resetting the direct link pushes the current
 * server data to the socket worker through the channel manager. A successful restore ends by
 * quitting the app. The last backup date lives in preferences as a UTC file time and is reread
 * into its label after successful saves and uploads. Each time the page appears, it compares a
 * version file from the server with the running version.
 */
using BrineRex.ChannelData;
using BrineRex.Support;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using CommunityToolkit.Maui.Storage;

namespace BrineRex;

public partial class SettingsPage : ContentPage
{
	private readonly ISqliteLogger? _logger;
	private readonly ChannelManager? _channelManager;
	private readonly SettingsManager? _settingsManager;
	/// <summary>
	/// Set in OnAppearing and cleared in OnDisappearing. The version check reads it after its
	/// network await, so a page that is no longer shown is not updated.
	/// </summary>
	private bool _isActive = false;
	public SettingsPage(ISqliteLogger logger, ChannelManager channelManager, SettingsManager settingsManager)
	{
		_logger = logger;
		_channelManager = channelManager;
		_settingsManager = settingsManager;
		InitializeComponent();
		VersionLabel.Text = "Version " + Microsoft.Maui.ApplicationModel.AppInfo.Current.VersionString;
		string? url = Preferences.Get("DirectUrl", string.Empty);

		// A stored link that passes CheckDirectUrl is shown read-only. Otherwise the entry stays
		// editable.
		if (_settingsManager.CheckDirectUrl(url, true))
		{
			DirectUrl.Text = url;
			DirectUrl.IsEnabled = false;
		}

		LoadLastBackupDate();
	}

	protected override void OnAppearing()
	{
		_isActive = true;
		base.OnAppearing();
		// CheckAppVersion is async void and is not awaited, so every appearance starts a new check
		// in the background.
		CheckAppVersion();
	}

	protected override void OnDisappearing()
	{
		_isActive = false;
		base.OnDisappearing();
	}

	private async void CheckAppVersion()
	{
		try
		{
			using var httpClient = new HttpClient();
			httpClient.Timeout = TimeSpan.FromSeconds(30);

			Uri url = new Uri("https://updates.example/fileadmin/download/print_app/windows/BrineRex_current_x64.version");
			string versionFromServer = (await httpClient.GetStringAsync(url)).Trim();
			// The request may take up to 30 seconds. If the page disappeared in that time, the
			// result is dropped.
			if (!_isActive) return;

			// Exactly three dots means four components, such as 1.2.3.4. A value like 1.2.3 is
			// logged and ignored. A non-numeric part would make Version.Parse throw, which the
			// catch below handles.
			if (versionFromServer.Count(c => c == '.') != 3)
			{
				_logger?.LogError("checking app version failed validation");
				return;
			}

			if (AppInfo.Version < Version.Parse(versionFromServer))
			{
				NewVersionLabel.IsEnabled = true;
				NewVersionLabel.Text = $"Neue Version verfügbar: {versionFromServer}";
			}
		}
		catch (Exception ex)
		{
			// Network failures, timeouts and parse errors all end here, and no notice is shown.
			_logger?.LogError("Error checking app version", ex);
		}
	}

	private async void OnDownloadNewVersionClicked(object? sender, EventArgs e)
	{
		try
		{
			await Browser.Default.OpenAsync("https://updates.example/download", BrowserLaunchMode.SystemPreferred);
		}
		catch (Exception ex)
		{
			_logger?.LogError("Error opening download page", ex);
		}
	}

	private void OnDirectUrlTextChanged(object? sender, TextChangedEventArgs e)
	{
		string? newUrl = e.NewTextValue;

		// Runs on every keystroke. The text is accepted only once CheckDirectUrl returns true. The
		// entry is then locked, and only Reset unlocks it.
		if (!_settingsManager.CheckDirectUrl(newUrl, false)) return;

		_logger?.LogInfo("direct url replaced by user text input");
		DirectUrl.IsEnabled = false;
		DirectUrl.Text = newUrl;
		OnConnectionInfoInitialized();
	}

	private void OnConnectionInfoInitialized()
	{
		// Takes a snapshot of whatever the settings manager holds right now. After Reset, BaseUrl
		// and PrintRoom are null while DeviceUid is kept.
		ServerDataChanged channelData = new ServerDataChanged()
		{
			ServerUrl = _settingsManager.BaseUrl,
			PrintRoom = _settingsManager.PrintRoom,
			DeviceUid = _settingsManager.DeviceUid
		};

		// TryWrite does not wait. If the channel refuses the item, the change is lost and only
		// logged.
		if (!_channelManager.SocketWorkerChannel.Writer.TryWrite(channelData))
		{
			_logger?.LogError("channel write failed, type: ServerDataChanged");
		}
	}
	private async void OnDeleteLogs(object sender, EventArgs e)
	{
		try
		{
			await _logger.ClearLogsAsync();
		}
		catch (Exception ex)
		{
			_logger?.LogError("Error deleting logs", ex);
		}
	}
	private void OnCloseAll(object sender, EventArgs e)
	{
		App.QuitAll();
	}

	private async void OnQRClicked(object sender, EventArgs e)
    {
    }

	private void OnResetClicked(object sender, EventArgs e)
	{
		// The old BaseUrl is logged before it is cleared.
		_logger?.LogInfo("Removing direct url from preferences, previous value: " + _settingsManager.BaseUrl);
		Preferences.Remove("DirectUrl");
		_settingsManager.BaseUrl = null;
		_settingsManager.PrintRoom = null;
		DirectUrl.IsEnabled = true;
		DirectUrl.Text = string.Empty;
		OnConnectionInfoInitialized();
	}

	private async void OnRestoreBackupFromServer(object sender, EventArgs e)
	{
		try
		{
			if (string.IsNullOrEmpty(_settingsManager.BaseUrl))
			{
				await DisplayAlertAsync("Fehler", "Keine Server-Verbindung konfiguriert. Bitte zuerst Direkt-Link eingeben.", "OK");
				return;
			}

			// With accept and cancel buttons, the alert returns true only for OK.
			var result = await DisplayAlertAsync(
				"Backup",
				"Einstellungen werden vom Server geladen, alle aktuellen Einstellungen werden dadurch überschrieben",
				"OK",
				"Abbrechen"
			);
			
			if (!result) return;

			// Disabled while the request runs so a second restore can't start. The finally block
			// re-enables it on every exit, including the early returns.
			RestoreBackupButton.IsEnabled = false;

			// The same settings endpoint is used by OnSendBackupToServer for uploading.
			var serverSettingsUrl = new Uri($"{_settingsManager.BaseUrl}/printapp/{_settingsManager.DeviceUid}/settings");
			bool success = await _settingsManager.RestoreSettingsFromServerAsync(serverSettingsUrl);
			
			if (success)
			{
				_logger?.LogInfo("Settings backup restored from server");
				await DisplayAlertAsync("Erfolg", "Einstellungen erfolgreich vom Server geladen.\nDie App muss neu gestartet.", "Jetzt beenden");
				// The app quits only after the user dismisses the success alert.
				App.QuitAll();
			}
			else
			{
				_logger?.LogWarning("Settings backup failed to load to server");
				await DisplayAlertAsync("Fehler", "Einstellungen konnten nicht vom Server geladen werden.", "OK");
			}
		}
		catch (Exception ex)
		{
			_logger?.LogError("Error loading settings backup from server", ex);
			await DisplayAlertAsync("Fehler", $"Fehler beim Laden des Backups: {ex.Message}", "OK");
		}
		finally
		{
			RestoreBackupButton.IsEnabled = true;
		}
	}

	private void LoadLastBackupDate()
	{
		try
		{
			// Zero, the default when the key is missing, means no backup has been recorded, so the
			// label is hidden.
			long backupDateTicks = Preferences.Get("LastBackupDate", 0L);
			
			if (backupDateTicks == 0)
			{
				LastBackupDateLabel.Text = string.Empty;
				LastBackupDateLabel.IsVisible = false;
				return;
			}
			
			// A value FromFileTimeUtc cannot convert throws here. The catch then deletes the key
			// so later loads don't fail again.
			var lastBackupDate = DateTime.FromFileTimeUtc(backupDateTicks).ToLocalTime();
			LastBackupDateLabel.Text = $"Letztes Backup: {lastBackupDate.ToString("dd.MM.yyyy HH:mm", CultureInfo.CurrentCulture)}";
			LastBackupDateLabel.IsVisible = true;
		}
		catch (Exception ex)
		{
			Preferences.Remove("LastBackupDate");
			_logger?.LogError("Error loading last backup date, removing problematic key", ex);
			LastBackupDateLabel.Text = string.Empty;
			LastBackupDateLabel.IsVisible = false;
		}
	}

	private async void OnSendBackupToServer(object sender, EventArgs e)
	{
		try
		{
			if (string.IsNullOrEmpty(_settingsManager.BaseUrl))
			{
				await DisplayAlertAsync("Fehler", "Keine Server-Verbindung konfiguriert. Bitte zuerst Direkt-Link eingeben.", "OK");
				return;
			}

			UploadBackupButton.IsEnabled = false;

			var serverSettingsUrl = new Uri($"{_settingsManager.BaseUrl}/printapp/{_settingsManager.DeviceUid}/settings");
			bool success = await _settingsManager.UploadSettingsToServerAsync(serverSettingsUrl);
			
			if (success)
			{
				// This handler writes no date itself, so the label changes only if the upload
				// stored one in preferences.
				LoadLastBackupDate();
				_logger?.LogInfo("Settings backup sent to server");
				await DisplayAlertAsync("Erfolg", "Einstellungen erfolgreich auf Server gesichert.", "OK");
			}
			else
			{
				_logger?.LogWarning("Settings backup failed to send to server");
				await DisplayAlertAsync("Fehler", "Einstellungen konnten nicht an Server gesendet werden.", "OK");
			}
		}
		catch (Exception ex)
		{
			_logger?.LogError("Error sending settings backup to server", ex);
			await DisplayAlertAsync("Fehler", $"Fehler beim Senden des Backups: {ex.Message}", "OK");
		}
		finally
		{
			UploadBackupButton.IsEnabled = true;
		}
	}

	private async void OnRestoreBackupFromFile(object sender, EventArgs e)
	{
		try
		{
			// The filter is keyed by the current platform, so the picker offers only .ba files
			// wherever it runs.
			var customFileType = new FilePickerFileType(new Dictionary<DevicePlatform, IEnumerable<string>>
			{
				{ DeviceInfo.Platform, new[] { ".ba" } }
			});
			
			var pickOptions = new PickOptions
			{
				FileTypes = customFileType
			};
			
			var fileResult = await FilePicker.PickAsync(pickOptions);
			// PickAsync returns null when the user cancels.
			if (fileResult == null) return; // Abgebrochen

			using var stream = await fileResult.OpenReadAsync();
			using var reader = new StreamReader(stream, Encoding.UTF8);
			string jsonContent = await reader.ReadToEndAsync();
			
			// The whole file is read as UTF-8 and passed in. A false result means the content was
			// rejected.
			if (_settingsManager.RestoreSettingsFromJson(jsonContent))
			{
				_logger?.LogInfo("Settings backup restored from file");
				await DisplayAlertAsync("Erfolg", "Einstellungen erfolgreich aus Datei geladen.\nDie App muss neu gestartet.", "Jetzt beenden");
				App.QuitAll();
			}
			else
			{
				_logger.LogError("could not restore backup from file, invalid content");
				await DisplayAlertAsync("Fehler", "Einstellungen konnten nicht geladen werden.", "OK");
			}
		}
		catch (Exception ex)
		{
			// Exceptions here are only logged, and the user sees no alert.
			_logger?.LogError("Error restoring backup from file", ex);
		}
	}

	private async void OnDownloadBackupAsFile(object sender, EventArgs e)
	{
		try
		{
			string jsonContent = await _settingsManager.GetSettingsAsBackupStringAsync();
			// Uses local time to the minute with the invariant culture, so the digits are fixed.
			// Two saves within the same minute propose the same name.
			string fileName = $"lanvinia_{DateTime.Now.ToString("yyyy-MM-dd_HH-mm", CultureInfo.InvariantCulture)}.ba";
			using var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent), false);
			
			var fileResult = await FileSaver.SaveAsync(fileName, stream);
			// If the save is cancelled or fails, the backup date is left unchanged.
			if (!fileResult.IsSuccessful) return;

			// ToFileTimeUtc converts local time to a UTC file time, which matches FromFileTimeUtc
			// in LoadLastBackupDate.
			Preferences.Set("LastBackupDate", DateTime.Now.ToFileTimeUtc());
			
			_logger?.LogInfo("Settings backup saved to file");
			LoadLastBackupDate();
		}
		catch (Exception ex)
		{
			_logger?.LogError("Error downloading backup as file", ex);
		}
	}

	private async void OnSendLogsToServer(object sender, EventArgs e)
	{
		try
		{
			if (string.IsNullOrEmpty(_settingsManager.BaseUrl))
			{
				await DisplayAlertAsync("Fehler", "Keine Server-Verbindung konfiguriert. Bitte zuerst Direkt-Link eingeben.", "OK");
				return;
			}

			UploadLogsButton.IsEnabled = false;

			var serverLogsUrl = new Uri($"{_settingsManager.BaseUrl}/printapp/{_settingsManager.DeviceUid}/logs");
			// Logs go to a /logs endpoint next to the settings one, and the logger does the
			// upload.
			bool success = await _logger.UploadLogsToServerAsync(serverLogsUrl);
			
			if (success)
			{
				await DisplayAlertAsync("Erfolg", "Logs erfolgreich an Server gesendet.", "OK");
			}
			else
			{
				await DisplayAlertAsync("Fehler", "Logs konnten nicht an Server gesendet werden.", "OK");
			}
		}
		catch (Exception ex)
		{
			// Failures are shown to the user but not logged.
			await DisplayAlertAsync("Fehler", $"Fehler beim Senden der Logs: {ex.Message}", "OK");
		}
		finally
		{
			UploadLogsButton.IsEnabled = true;
		}
	}
}
