/*
 * Lists the jobs in the print queue, refreshed whenever the queue changes.
 */
using BrineRex.Support;

namespace BrineRex;

public partial class PrintQueuePage : ContentPage
{
    private readonly ChannelManager _channelManager;

    public PrintQueuePage(ChannelManager channelManager)
    {
        _channelManager = channelManager;
        InitializeComponent();
        _channelManager.PrintQueue.Changed += (_, _) => MainThread.BeginInvokeOnMainThread(Refresh);
        Refresh();
    }

    private void Refresh() => JobsView.ItemsSource = _channelManager.PrintQueue.Jobs;
}
