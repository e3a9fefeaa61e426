/*
 * Provides plain message boxes and yes/no prompts on top of DialogBase. Info and Confirm both go
 * through Show, which builds a MessageDialogView and awaits its result as a bool. OK or Yes closes
 * with true and Cancel with false; Info discards that value.
 */
using Avalonia;
using Avalonia.Controls;
using System.Threading.Tasks;

namespace ManagerDesktop.Ava.Dialogs;

public static class MessageDialog {
    public static Task Info(Visual? owner, string message, string title = "") {
        return Show(owner, message, title, confirm: false);
    }

    public static async Task<bool> Confirm(Visual? owner, string message, string title = "Confirm") {
        return await Show(owner, message, title, confirm: true);
    }

    private static async Task<bool> Show(Visual? owner, string message, string title, bool confirm) {
        var view = new MessageDialogView(message, title, confirm);
        // A null owner is passed on as is, and DialogHost.ShowAsync then uses the registered root
        // instead.
        return await view.ShowDialog<bool>(owner!);
    }
}

internal class MessageDialogView : DialogBase {
    public MessageDialogView(string message, string title, bool confirm) {
        Width = 380;

        var panel = new StackPanel { Margin = new Avalonia.Thickness(24) };

        // Info's default empty title leaves out the heading, so only the message and buttons
        // appear.
        if (!string.IsNullOrEmpty(title)) {
            panel.Children.Add(new TextBlock {
                Text = title,
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.Bold,
                Margin = new Avalonia.Thickness(0, 0, 0, 12),
            });
        }

        panel.Children.Add(new TextBlock {
            Text = message,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            Margin = new Avalonia.Thickness(0, 0, 0, 20),
        });

        var buttons = new StackPanel {
            Orientation = Avalonia.Layout.Orientation.Horizontal,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
            Spacing = 8,
        };

        // Only a confirmation gets Cancel, so an Info box has a single OK button.
        if (confirm) {
            var cancel = new Button { Content = "Cancel" };
            cancel.Classes.Add("ghost");
            cancel.Click += (_, _) => Close(false);
            buttons.Children.Add(cancel);
        }

        var ok = new Button { Content = confirm ? "Yes" : "OK" };
        ok.Classes.Add("accent");
        ok.Click += (_, _) => Close(true);
        buttons.Children.Add(ok);

        panel.Children.Add(buttons);
        Content = panel;
    }
}
