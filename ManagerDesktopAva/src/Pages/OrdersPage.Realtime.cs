/*
 * Reloads the orders page on realtime order changes, connection changes and reconnects, with each
 * handler queuing a full Load on the Avalonia UI thread.
 */
using System.Collections.Generic;

using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;

using Avalonia.Input;

namespace ManagerDesktop.Ava.Pages;

public partial class OrdersPage : UserControl
{
    private void ApplyRealtimeRefresh(IReadOnlyCollection<string> orderIds)
    {
        // Post queues Load to run later on the UI thread and returns immediately, so the calling
        // thread never waits for the reload.
        Dispatcher.UIThread.Post(() =>
        {
            Load();
        });
    }

    private void OnServerConnectionChanged()
    {
        Dispatcher.UIThread.Post(() =>
        {
            Load();
        });
    }

    private void OnServerReconnected()
    {
        Dispatcher.UIThread.Post(() =>
        {
            Load();
        });
    }
}
