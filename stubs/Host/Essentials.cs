/*
 * Stand-ins for the MAUI Essentials platform implementations, which throw on plain net10.0.
 * Preferences are kept in a JSON file; the others report this machine or log what they are asked.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace BrineRex.Host;

public sealed class FilePreferences(string path) : IPreferences
{
    private readonly object _gate = new();

    private Dictionary<string, JsonNode?> Load() =>
        File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, JsonNode?>>(File.ReadAllText(path)) ?? [] : [];

    /// <summary>
    /// Every method here ignores sharedName, so all names share one JSON file, unlike MAUI, which
    /// keeps a separate store for each shared name.
    /// </summary>
    public bool ContainsKey(string key, string? sharedName = null) { lock (_gate) return Load().ContainsKey(key); }

    public void Remove(string key, string? sharedName = null)
    {
        lock (_gate) { var all = Load(); all.Remove(key); File.WriteAllText(path, JsonSerializer.Serialize(all)); }
    }

    public void Clear(string? sharedName = null) { lock (_gate) File.WriteAllText(path, "{}"); }

    public void Set<T>(string key, T value, string? sharedName = null)
    {
        lock (_gate) { var all = Load(); all[key] = JsonSerializer.SerializeToNode(value); File.WriteAllText(path, JsonSerializer.Serialize(all)); }
    }

    public T Get<T>(string key, T defaultValue, string? sharedName = null)
    {
        lock (_gate) return Load().TryGetValue(key, out var node) && node is not null ? node.Deserialize<T>()! : defaultValue;
    }
}

public sealed class HostDeviceInfo : IDeviceInfo
{
    public string Model => "console host";
    public string Manufacturer => "none";
    public string Name => Environment.MachineName;
    public string VersionString => Environment.OSVersion.Version.ToString();
    public Version Version => Environment.OSVersion.Version;
    /// <summary>
    /// Reports WinUI whatever system the machine runs, where MAUI reports the platform it actually
    /// runs on.
    /// </summary>
    public DevicePlatform Platform => DevicePlatform.WinUI;
    public DeviceIdiom Idiom => DeviceIdiom.Desktop;
    public DeviceType DeviceType => DeviceType.Physical;
}

public sealed class HostAppInfo : IAppInfo
{
    public string PackageName => "BrineRex";
    public string Name => "BrineRex";
    public string VersionString => Version.ToString();
    public Version Version => typeof(App).Assembly.GetName().Version ?? new Version(1, 0);
    public string BuildString => Version.Build.ToString();
    public void ShowSettingsUI() => Console.WriteLine("host: settings UI requested");
    public AppTheme RequestedTheme => AppTheme.Light;
    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;
    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;
}

public sealed class HostDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }
    /// <summary>
    /// A fixed 1920 by 1080 display at density 1, and setting KeepScreenOn changes nothing; MAUI
    /// reads the real screen.
    /// </summary>
    public DisplayInfo MainDisplayInfo => new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0);
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged { add { } remove { } }
}

public sealed class HostConnectivity : IConnectivity
{
    public IEnumerable<ConnectionProfile> ConnectionProfiles => [ConnectionProfile.Ethernet];
    /// <summary>
    /// Always reports Internet access and never raises ConnectivityChanged, unlike MAUI, which
    /// follows the network's state.
    /// </summary>
    public NetworkAccess NetworkAccess => NetworkAccess.Internet;
    public event EventHandler<ConnectivityChangedEventArgs>? ConnectivityChanged { add { } remove { } }
}

/// <summary>App data in the host's data folder; package files from Resources/Raw beside the app.</summary>
public sealed class HostFileSystem(string dataDir) : IFileSystem
{
    public string CacheDirectory => Directory.CreateDirectory(Path.Combine(dataDir, "cache")).FullName;
    public string AppDataDirectory => dataDir;
    private static string PackagePath(string filename) => Path.Combine(AppContext.BaseDirectory, "Resources", "Raw", filename);
    public Task<Stream> OpenAppPackageFileAsync(string filename) => Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));
    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(File.Exists(PackagePath(filename)));
}

/// <summary>Records and prints the address it is asked to open.</summary>
public sealed class HostBrowser : IBrowser
{
    public static readonly ConcurrentQueue<Uri> Opened = new();

    public Task<bool> OpenAsync(Uri uri, BrowserLaunchOptions options)
    {
        Opened.Enqueue(uri);
        Console.WriteLine($"host: browser opens {uri}");
        return Task.FromResult(true);
    }
}

/// <summary>Picks the file named by BRINEREX_PICK_FILE, or nothing (the user cancelled).</summary>
public sealed class HostFilePicker : IFilePicker
{
    public Task<FileResult?> PickAsync(PickOptions? options = null) =>
        Task.FromResult(Environment.GetEnvironmentVariable("BRINEREX_PICK_FILE") is { Length: > 0 } f ? new FileResult(f) : null);

    public async Task<IEnumerable<FileResult?>> PickMultipleAsync(PickOptions? options = null) => [await PickAsync(options)];
}

public sealed class HostShare : IShare
{
    public Task RequestAsync(ShareTextRequest request) { Console.WriteLine($"host: share text {request.Text}"); return Task.CompletedTask; }
    public Task RequestAsync(ShareFileRequest request) { Console.WriteLine($"host: share file {request.File?.FullPath}"); return Task.CompletedTask; }
    public Task RequestAsync(ShareMultipleFilesRequest request) { Console.WriteLine($"host: share {request.Files?.Count} files"); return Task.CompletedTask; }
}
