/*
 * Returns once the device reports full or constrained internet access, and otherwise waits for a
 * connectivity change event that reports it. The event handler completes a TaskCompletionSource
 * that the caller awaits. The handler is removed in the finally block whether the wait succeeds or
 * is cancelled.
 */
using Microsoft.Maui.Networking;

namespace BrineRex.Support;

public static class NetworkUtils
{
    public static async Task WaitForNetworkAvailableAsync(CancellationToken cancellationToken = default)
    {
        NetworkAccess networkAccess = Connectivity.Current.NetworkAccess;
        if (networkAccess == NetworkAccess.Internet || networkAccess == NetworkAccess.ConstrainedInternet)
        {
            return;
        }

        TaskCompletionSource networkWaitTcs = new();
        EventHandler<ConnectivityChangedEventArgs> onConnectivityChanged = (_, e) =>
            {
                NetworkAccess networkAccess = e.NetworkAccess;
                if (networkAccess == NetworkAccess.Internet || networkAccess == NetworkAccess.ConstrainedInternet)
                {
                    networkWaitTcs.TrySetResult();
                }
            };

        Connectivity.ConnectivityChanged += onConnectivityChanged;

        try
        {
            // Cancelling the token marks the task as cancelled, so the await below throws instead
            // of returning.
            using var registration = cancellationToken.Register(() => networkWaitTcs.TrySetCanceled());

            // Checks again after subscribing, because access may have arrived between the first
            // check and the subscription and no event would then fire.
            networkAccess = Connectivity.Current.NetworkAccess;
            if (networkAccess == NetworkAccess.Internet || networkAccess == NetworkAccess.ConstrainedInternet)
            {
                networkWaitTcs.TrySetResult();
            }
            else
            {
                await networkWaitTcs.Task;
            }
        }
        finally
        {
            Connectivity.ConnectivityChanged -= onConnectivityChanged;
        }
    }
}
