/*
 * Holds the device's print-room link and printer lists, and moves its saved printer settings to
 * and from the server. CheckDirectUrl matches a pasted or custom-protocol link, sets BaseUrl and
 * PrintRoom, then starts a registration that builds its endpoint from those values and DeviceUid.
 * Backup builds a JSON envelope whose printer lists are the raw JSON strings kept in Preferences.
 * Restore reads that envelope back, checks its app version against this app, and writes each
 * non-empty string back to Preferences.
 */
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Immutable;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BrineRex.Support
{
  public partial class SettingsManager
  {
    private readonly ISqliteLogger _logger;
    public string BaseUrl { get; set; } = null!;
    public string PrintRoom { get; set; } = null!;
    /// <summary>
    /// Read once from Preferences in the constructor, so a value written later under "DeviceUid"
    /// takes effect only for a new SettingsManager.
    /// </summary>
    public string DeviceUid { get; }

    public ImmutableList<IPrinter> UsbPrinters { get; set; } = [];
    public ImmutableList<IPrinter> OsPrinters { get; set; } = [];
    public ImmutableList<IPrinter> NetworkPrinters { get; set; } = [];
    public ImmutableList<IPrinter> BluetoothPrinters { get; set; } = [];
    /// <summary>
    /// Lazily concatenated in the order OS, network, USB, Bluetooth; each enumeration sees
    /// whichever lists are assigned at that moment.
    /// </summary>
    public IEnumerable<IPrinter> AllPrinters => OsPrinters.Concat(NetworkPrinters).Concat(UsbPrinters).Concat(BluetoothPrinters);

    public SettingsManager(ISqliteLogger logger)
    {
      // The first run generates a GUID and persists it, so later runs reuse the same identifier.
      if (Preferences.ContainsKey("DeviceUid"))
      {
        DeviceUid = Preferences.Get("DeviceUid", "");
      }
      else
      {
        var guid = Guid.NewGuid().ToString();
        Preferences.Set("DeviceUid", guid);
        DeviceUid = guid;
      }
      _logger = logger;
    }

    [GeneratedRegex(@"^(https?:\/\/[^\/\\?#]+\.printhub\.example)\/?\?printRoom=([0-9a-zA-Z\-\.\~_]{28,})$")]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"^brinerex:\/\/([^\/\\?#]+\.printhub\.example)\/([0-9a-zA-Z\-\.\~_]{28,})$")]
    private static partial Regex ProtocolRegex();

    /// <summary>
    /// Pass fromPreferences as true when replaying the stored link, so a valid link isn't rewritten
    /// and one that no longer matches is deleted. Text typed by the user that fails to match leaves
    /// the stored link untouched.
    /// </summary>
    public bool CheckDirectUrl(string text, bool fromPreferences = false)
    {
      var match = UrlRegex().Match(text);
      if (match.Success)
      {
        if (!fromPreferences) Preferences.Set("DirectUrl", text);
        BaseUrl = match.Groups[1].Captures[0].Value;
        PrintRoom = match.Groups[2].Captures[0].Value;
        // Not awaited, so true is returned before registration finishes.
        RegisterDevice(PrintRoom);
        return true;
      }
      var protocolMatch = ProtocolRegex().Match(text);
      if (protocolMatch.Success)
      {
        if (!fromPreferences) Preferences.Set("DirectUrl", text);
        // The protocol form always maps to HTTPS.
        BaseUrl = "https://" + protocolMatch.Groups[1].Captures[0].Value;
        PrintRoom = protocolMatch.Groups[2].Captures[0].Value;
        RegisterDevice(PrintRoom);
        return true;
      }
      if (fromPreferences) Preferences.Remove("DirectUrl");
      return false;
    }

    /// <summary>
    /// Errors are only logged, never surfaced, because callers can't await an async void method.
    /// </summary>
    private async void RegisterDevice(string printRoom, CancellationToken cancellationToken = default)
    {
      try
      {
        if (string.IsNullOrEmpty(BaseUrl)) return;
        // A successful registration records the app version, so later links skip registration
        // until the version changes. A failed attempt records nothing and is retried on the next
        // match.
        if (Preferences.Get("RegisteredVersion", "") == AppInfo.VersionString) return;

        using HttpClient httpClient = new();
        httpClient.Timeout = TimeSpan.FromSeconds(30);

        using var content = JsonContent.Create(new {
          device_type = "brinerex_desktop",
          app_version = AppInfo.VersionString,
          print_room = printRoom,
          device_name = DeviceInfo.Model + "(" + DeviceInfo.Name + ")",
          os_name = PlatformHelpers.GetCurrentOsShortName(),
          os_version = DeviceInfo.Version.ToString(),
          operation_types = new[] { "backup" }
        });
        // DeviceUid is in the path, so the server identifies the device by it.
        Uri serverEndpoint = new(BaseUrl + "/printapp/" + DeviceUid + "/register");
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        var response = await httpClient.PostAsync(serverEndpoint, content, cancellationToken);
        if (response.IsSuccessStatusCode)
          Preferences.Set("RegisteredVersion", AppInfo.VersionString);
      }
      catch (Exception ex) { _logger.LogError("Failed to register device", ex); }
    }

    /// <summary>
    /// Printer lists are embedded as JSON strings inside the JSON, not as nested arrays, which is
    /// why restore reads them with GetString.
    /// </summary>
    public async Task<string> GetSettingsAsBackupStringAsync()
    {
      var fglPrintersJson = Preferences.Get("SavedFGLPrinters", "[]");
      var sharedPrinters = Preferences.Get("SharedPrinters", "");
      using var content = JsonContent.Create(new {
        settings = new {
          app_version = AppInfo.VersionString,
          device_uid = DeviceUid,
          saved_fgl_printers = fglPrintersJson,
          shared_printers = sharedPrinters
        }
      });
      return await content.ReadAsStringAsync();
    }
    /// <summary>
    /// Unlike the backup string, this also carries the USB and BLE printer lists.
    /// </summary>
    public async Task<bool> UploadSettingsToServerAsync(Uri serverEndpoint, CancellationToken cancellationToken = default)
    {
      using HttpClient httpClient = new();
      httpClient.Timeout = TimeSpan.FromSeconds(30);

      var fglPrintersJson = Preferences.Get("SavedFGLPrinters", "[]");
      var sharedPrinters = Preferences.Get("SharedPrinters", "");
      var usbPrintersJson = Preferences.Get("SavedUsbPrinters", "[]");
      var blePrintersJson = Preferences.Get("SavedBlePrinters", "[]");

      using var content = JsonContent.Create(new {
        settings = new {
          app_version = AppInfo.VersionString,
          device_uid = DeviceUid,
          saved_fgl_printers = fglPrintersJson,
          saved_usb_printers = usbPrintersJson,
          saved_ble_printers = blePrintersJson,
          shared_printers = sharedPrinters
        }
      });
      content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
      var response = await httpClient.PostAsync(serverEndpoint, content, cancellationToken);
      // Stored as a UTC file time, the 100-nanosecond count since 1601.
      if (response.IsSuccessStatusCode) Preferences.Set("LastBackupDate", DateTime.Now.ToFileTimeUtc());
      return response.IsSuccessStatusCode;
    }

    public async Task<bool> RestoreSettingsFromServerAsync(Uri serverEndpoint, CancellationToken cancellationToken = default)
    {
      using HttpClient httpClient = new();
      httpClient.Timeout = TimeSpan.FromSeconds(30);
      var response = await httpClient.GetAsync(serverEndpoint, cancellationToken);
      // A non-success status returns false without touching any preference.
      if (!response.IsSuccessStatusCode) return false;
      var json = await response.Content.ReadAsStringAsync(cancellationToken);
      return RestoreSettingsFromJson(json);
    }

    /// <summary>
    /// Returns false before writing anything if the text isn't valid JSON or has no "settings"
    /// object, or if the version check rejects it.
    /// </summary>
    public bool RestoreSettingsFromJson(string json)
    {
      try
      {
        var root = JsonSerializer.Deserialize<JsonElement>(json);
        if (!root.TryGetProperty("settings", out var settings)) return false;

        // Check app version - parse minimum required version or default to 1.0.7
        Version minVersion = new(1, 0, 7);
        // A missing or empty version keeps the 1.0.7 default.
        if (settings.TryGetProperty("app_version", out var versionElement))
        {
          var versionString = versionElement.GetString();
          if (!string.IsNullOrEmpty(versionString))
          {
            // For example, "2.3.1" becomes Version(2,3,1), and part counts other than three or
            // four keep the default.
            var parts = versionString.Split('.', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
            minVersion = parts.Length switch
            {
              3 => new Version(parts[0], parts[1], parts[2]),
              4 => new Version(parts[0], parts[1], parts[2]),
              _ => minVersion
            };
          }
        }

        // If current app version is older than minimum required, fail
        if (AppInfo.Version.Major < minVersion.Major ||
            (AppInfo.Version.Major == minVersion.Major && AppInfo.Version.Minor < minVersion.Minor))
        {
          // Only major and minor are compared. An app at 2.2.9 rejects a "2.3.1" backup, while
          // 2.3.0 accepts it because the build number is ignored.
          return false;
        }

        // Restore FGL printers
        if (settings.TryGetProperty("saved_fgl_printers", out var fglElement))
        {
          var fglJson = fglElement.GetString();
          if (!string.IsNullOrEmpty(fglJson))
          {
            // Empty strings are skipped, so the current saved list survives a backup that has no
            // entry for it.
            Preferences.Set("SavedFGLPrinters", fglJson);
          }
        }

        // Restore USB printers
        if (settings.TryGetProperty("saved_usb_printers", out var usbElement))
        {
          var usbJson = usbElement.GetString();
          if (!string.IsNullOrEmpty(usbJson))
          {
            Preferences.Set("SavedUsbPrinters", usbJson);
          }
        }

        // Restore BLE printers
        if (settings.TryGetProperty("saved_ble_printers", out var bleElement))
        {
          var bleJson = bleElement.GetString();
          if (!string.IsNullOrEmpty(bleJson))
          {
            Preferences.Set("SavedBlePrinters", bleJson);
          }
        }

        // Restore shared printers
        if (settings.TryGetProperty("shared_printers", out var sharedElement))
        {
          var sharedPrinters = sharedElement.GetString();
          if (!string.IsNullOrEmpty(sharedPrinters))
          {
            Preferences.Set("SharedPrinters", sharedPrinters);
          }
        }

        // Restore device UID if present
        if (settings.TryGetProperty("device_uid", out var uidElement))
        {
          // The restored identifier replaces the persisted one, but the DeviceUid property keeps
          // its current value.
          Preferences.Set("DeviceUid", uidElement.GetString());
        }
      }
      catch (Exception ex) when (ex is JsonException or FormatException)
      {
        return false;
      }
      // Restoring counts as a backup event for LastBackupDate.
      Preferences.Set("LastBackupDate", DateTime.Now.ToFileTimeUtc());
      return true;
    }
  }
}
