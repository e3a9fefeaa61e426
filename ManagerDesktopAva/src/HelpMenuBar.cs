/*
 * Builds a window-level Help menu inside a bordered bar; each of its two items opens a dialog from
 * UpdateDialog, handing over the control's top-level as owner together with the MayQuit callback.
 * Bar colours are resolved once the control joins the visual tree, with fixed fallback colours
 * when theme keys are absent.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ManagerDesktop.Ava.Dialogs;
using ManagerDesktop.Services;

namespace ManagerDesktop.Ava;

/// <summary>
/// Window-level <c>Help</c> menu with <c>Version Info…</c> and
/// <c>Update to Latest Version…</c>.
/// </summary>
public sealed class HelpMenuBar : UserControl
{
    public const string HelpHeader        = "_Help";
    public const string VersionInfoHeader = "Version Info…";
    public const string UpdateHeader      = "Update to Latest Version…";

    /// <summary>
    /// Passed unchanged to both dialogs, including when it is null.
    /// </summary>
    public Func<Task<bool>>? MayQuit { get; set; }

    private readonly MenuItem _versionInfo;
    private readonly MenuItem _update;

    public HelpMenuBar()
    {
        _versionInfo = new MenuItem { Header = VersionInfoHeader };
        _versionInfo.Click += (_, _) => ShowVersionInfo();

        _update = new MenuItem { Header = UpdateHeader };
        _update.Click += (_, _) => ShowUpdate();

        var help = new MenuItem { Header = HelpHeader };
        help.Items.Add(_versionInfo);
        help.Items.Add(_update);

        var menu = new Menu();
        menu.Items.Add(help);

        var bar = new Border
        {
            BorderThickness = new Avalonia.Thickness(0, 0, 0, 1),
            Padding         = new Avalonia.Thickness(4, 0),
            Child           = menu,
        };
        // Resolved on attachment, when the control's ancestors and their resources can be
        // searched; the lookup runs again on every attach.
        AttachedToVisualTree += (_, _) =>
        {
            bar.Background   = Brush("SurfaceBrush",     Color.Parse("#161616"));
            bar.BorderBrush  = Brush("PanelBorderBrush", Color.Parse("#2A2A2A"));
        };
        Content = bar;
    }

    /// <summary>Shows the Version Info dialog.</summary>
    internal Task ShowVersionInfo() => UpdateDialog.ShowVersionInfo(Owner, MayQuit);

    /// <summary>Shows the Update dialog.</summary>
    internal Task ShowUpdate() => UpdateDialog.ShowUpdate(Owner, MayQuit);

    internal MenuItem VersionInfoItem => _versionInfo;
    internal MenuItem UpdateItem      => _update;

    /// <summary>
    /// Falls back to the control itself while it is not yet inside a top-level.
    /// </summary>
    private Visual Owner => TopLevel.GetTopLevel(this) ?? (Visual)this;

    /// <summary>
    /// A missing key, or one holding a non-brush value, yields a new brush of the fallback colour.
    /// </summary>
    private IBrush Brush(string key, Color fallback)
        => this.TryFindResource(key, out var v) && v is IBrush b
            ? b : new SolidColorBrush(fallback);
}
