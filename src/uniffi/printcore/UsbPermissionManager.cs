/*
 * Reports USB permission as granted for any vendor and product ID and answers requests
 * immediately.
 */
using System;

namespace uniffi.printcore;

public static class UsbPermissionManager
{
    public static bool HasPermission(int vendorId, int productId)
    {
        return true;
    }

    public static void RequestPermission(int vendorId, int productId, Action<bool> callback)
    {
        callback(true);
    }
}
