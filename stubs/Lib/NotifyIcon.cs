/*
 * Stand-in for the H.NotifyIcon tray icon for MAUI (not served). There is no tray here: the icon
 * is an invisible view that keeps its commands and context menu, so they stay callable.
 */
using System.Windows.Input;

namespace H.NotifyIcon;

public class TaskbarIcon : View
{
    public string? IconSource { get; set; }
    public ICommand? LeftClickCommand { get; set; }
    public bool NoLeftClickDelay { get; set; }
    public bool IsCreated { get; private set; }

    public void ForceCreate(bool enablesEfficiencyMode = true) => IsCreated = true;
}

public static class NotifyIconExtensions
{
    public static MauiAppBuilder UseNotifyIcon(this MauiAppBuilder builder) => builder;

    /// <summary>Brings the window back; here that marks the window's page visible again.</summary>
    public static void Show(this Window window, bool disableEfficiencyMode = true)
    {
        if (window.Page is { } page) page.IsVisible = true;
    }
}
