/*
 * Holds the string keys for stored device and printer settings. Most keys equal their constant's
 * name, but SavedNetworkPrinters uses a different literal, so changing either text changes which
 * saved data is found.
 */
namespace BrineRex.Support;

public static class PreferenceKeys
{
    public const string DeviceUid = nameof(DeviceUid);
    public const string DirectUrl = nameof(DirectUrl);
    public const string SharedPrinters = nameof(SharedPrinters);
    public const string SavedNetworkPrinters = "SavedFGLPrinters";
    public const string SavedUsbPrinters = nameof(SavedUsbPrinters);
    public const string SavedBlePrinters = nameof(SavedBlePrinters);
    public const string LastBackupDate = nameof(LastBackupDate);
    public const string RegisteredVersion = nameof(RegisteredVersion);
}
