/*
 * Maps the running platform to a short label. Each test checks MAUI's DeviceInfo or the runtime OS
 * checks, and the first branch that matches decides the result.
 */
using System.Runtime.InteropServices;

namespace BrineRex.Support;

public static class PlatformHelpers
{
    public static string GetCurrentOsShortName()
    {

        // Windows is tested before every other platform.
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.WinUI ||
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return "win";
        }

        // iOS, tvOS and watchOS all return the same label.
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.iOS ||
            Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.tvOS ||
            Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.watchOS)
        {
            return "iOS";
        }

        // Mac Catalyst is reported as macOS.
        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.macOS ||
            Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.MacCatalyst ||
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return "macOS";
        }

        if (Microsoft.Maui.Devices.DeviceInfo.Platform == Microsoft.Maui.Devices.DevicePlatform.Android)
        {
            return "android";
        }

        // A Linux runtime is labelled android if that environment variable contains "android" in
        // any letter case, and linux otherwise.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            string? javaVendor = Environment.GetEnvironmentVariable("java.specification.vendor");
            if (javaVendor?.Contains("android", StringComparison.InvariantCultureIgnoreCase) == true)
            {
                return "android";
            }
            return "linux";
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.FreeBSD))
        {
            return "freeBSD";
        }

        // Returned when no branch above matches.
        return "other";
    }
}
