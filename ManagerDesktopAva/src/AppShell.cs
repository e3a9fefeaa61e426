using Avalonia.Controls;

namespace ManagerDesktop.Ava;

/// <summary>
/// The one place the shell is reached from a page or a hosted view: a page's
/// Tag carries it when set, otherwise the shell in <see cref="Current"/> is used.
/// </summary>
public static class AppShell
{
    /// <summary>
    /// The shell used when a page carries none in its Tag.
    /// </summary>
    public static IAppShell? Current { get; set; }

    /// <summary>
    /// A shell in Tag wins over Current. With neither set, the result is null.
    /// </summary>
    public static IAppShell For(Control page)
        => page.Tag as IAppShell ?? Current!;
}
