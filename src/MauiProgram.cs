using Microsoft.Extensions.Logging;
using Microsoft.Maui.LifecycleEvents;
using CommunityToolkit.Maui;
using H.NotifyIcon;
using BrineRex.Support;

namespace BrineRex;

public static class MauiProgram
{
    public static ChannelManager ChannelManager { get; } = new();
    public static SettingsManager SettingsManager { get; } = new(new SqliteLogger(Microsoft.Extensions.Logging.Abstractions.NullLogger<SqliteLogger>.Instance));

    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder();
        builder
            .UseMauiApp<App>()
            .UseMauiCommunityToolkit()
            .ConfigureFonts(fonts =>
            {
                fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
            });

        builder.UseNotifyIcon();

#if WINDOWS
        builder.ConfigureLifecycleEvents(events =>
        {
            events.AddWindows(windowsLifecycleBuilder =>
            {
                windowsLifecycleBuilder.OnWindowCreated(window =>
                {
                    window.ExtendsContentIntoTitleBar = false;
                    
                    // Get the AppWindow
                    var hWnd = WinRT.Interop.WindowNative.GetWindowHandle(window);
                    var windowId = Microsoft.UI.Win32Interop.GetWindowIdFromWindow(hWnd);
                    var appWindow = Microsoft.UI.Windowing.AppWindow.GetFromWindowId(windowId);
                    
                    // Handle window closing: switch to system tray instead
                    appWindow.Closing += (_, e) =>
                    {
                        // Hide the window completely (not just minimize)
                        H.NotifyIcon.Core.WindowUtilities.HideWindow(hWnd);
                        
                        // Cancel the close operation so the app continues running
                        e.Cancel = true;
                    };
                });
            });
        });
#endif

        // Logging ZENTRAL konfigurieren
        LoggingConfiguration.ConfigureLogging(builder.Logging);

        // Logging Services
        builder.Services.AddSingleton<ISqliteLogger, SqliteLogger>();
        builder.Services.AddSingleton(ChannelManager);
        builder.Services.AddSingleton<PrintManager>();
        builder.Services.AddSingleton(SettingsManager);

        return builder.Build();
    }
}
