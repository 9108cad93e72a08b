/*
 * Shows a fixed-width dialog with a title, a body text and two buttons. It closes with true for
 * the accept button and false for the decline button, so the caller reads the choice from the
 * dialog result.
 */
using Avalonia.Controls;
using Avalonia.Layout;

namespace VelbeVel.Launcher.Views;

/// <summary>Yes/no dialog.</summary>
public sealed class ConfirmWindow : Window
{
    public ConfirmWindow(string title, string body, string yes, string no)
    {
        Classes.Add("dock");
        Title = title;
        Icon = AppInfo.Icon;
        Width = 440;
        // The width stays at 440 while the height follows the wrapped text.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var accept = new Button { Content = yes, Classes = { "accent" } };
        accept.Click += (_, _) => Close(true);
        var decline = new Button { Content = no };
        decline.Click += (_, _) => Close(false);

        var layout = new StackPanel { Margin = new Avalonia.Thickness(22), Spacing = 14 };
        layout.Children.Add(new TextBlock { Text = title, Classes = { "title" }, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        layout.Children.Add(new TextBlock { Text = body, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        // The row is right-aligned with decline first, so the highlighted accept button sits at
        // the far right.
        layout.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { decline, accept },
        });
        Content = layout;
    }
}
