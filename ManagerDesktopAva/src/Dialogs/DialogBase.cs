/*
 * A base control for dialogs shown inside the window: a subclass builds its content, and
 * ShowDialog hands it to DialogHost, which completes when Close is called. Close raises Closed
 * once with the result and then drops every handler, so later calls do nothing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using System;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Dialogs;

public class DialogBase : UserControl {
    public string Title { get; set; } = "";
    public bool CanResize { get; set; }
    public WindowStartupLocation WindowStartupLocation { get; set; }

    private bool _closed;

    protected DialogBase() {
        VerticalAlignment = VerticalAlignment.Top;
        HorizontalAlignment = HorizontalAlignment.Stretch;
    }

    internal event Action<object?>? Closed;

    public void Close() => Close(null);

    public void Close(object? result) {
        if (_closed)
            return;
        _closed = true;
        Closed?.Invoke(result);
        Closed = null;
    }

    public Task ShowDialog(Visual owner) => DialogHost.ShowAsync(owner, this);

    public async Task<T?> ShowDialog<T>(Visual owner) {
        var result = await DialogHost.ShowAsync(owner, this);
        // Any result that is not a T, including the null from Close(), gives default(T), e.g.
        // false for bool.
        return result is T t ? t : default;
    }

    protected static TextBlock Label(string text) => DialogParts.Label(text);
}
