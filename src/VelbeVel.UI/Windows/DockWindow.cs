/*
 * Shared base for the suite's dialogs. The constructor fixes size, placement and the "dock" style
 * class. The static helpers build wrapped text, buttons, right-aligned button rows, key–value
 * grids and cards, which subclasses pass to SetBody; SetBody stacks them in one vertically
 * scrolling panel that becomes the window content. T and F read localized strings from
 * UiText.Strings, and OpenUrl opens a link without letting its exceptions reach the caller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using VelbeVel.Core;
using VelbeVel.Core.Licensing;
using VelbeVel.Core.Localization;
using System;

namespace VelbeVel.UI.Windows;

/// <summary>
/// Общая основа диалогов: каждое диалоговое окно пакета строится на этом,
/// чтобы стиль между ними не расходился.
/// </summary>
public abstract class DockWindow : Window
{
    protected DockWindow(DockBranding branding)
    {
        Branding = branding;
        Classes.Add("dock");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Width is fixed at 480 and the height follows the content up to 720. Past that, the
        // ScrollViewer added by SetBody scrolls.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Width = 480;
        MaxHeight = 720;
    }

    public DockBranding Branding { get; }

    /// <summary>
    /// Plain lookup through the Strings indexer; F is the variant that formats arguments into the
    /// string.
    /// </summary>
    protected static string T(string key) => UiText.Strings[key];

    protected static string F(string key, params object[] args) => UiText.Strings.Format(key, args);

    protected static TextBlock Text(string text, params string[] classes)
    {
        var block = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        // Each name becomes a style class, so Text(x) is plain text and Text(x, "heading") carries
        // one class.
        foreach (var c in classes) block.Classes.Add(c);
        return block;
    }

    protected static Button ButtonFor(string text, Action onClick, bool accent = false)
    {
        var button = new Button { Content = text };
        if (accent) button.Classes.Add("accent");
        // The handler ignores sender and event args and runs the callback on every click.
        button.Click += (_, _) => onClick();
        return button;
    }

    protected static StackPanel Buttons(params Control[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var control in buttons) row.Children.Add(control);
        return row;
    }

    /// <summary>Таблица «ключ – значение».</summary>
    protected static Grid Facts(params (string Key, string Value)[] rows)
    {
        // Keys sit in an Auto-width column and values take the remaining width. Each tuple gets
        // its own Auto-height row, so three tuples fill rows 0 to 2.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 6, ColumnSpacing = 16 };
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var key = Text(rows[i].Key, "muted");
            var value = Text(rows[i].Value);
            Grid.SetRow(key, i);
            Grid.SetRow(value, i);
            // Keys stay in the default column 0, so only the value needs SetColumn.
            Grid.SetColumn(value, 1);
            grid.Children.Add(key);
            grid.Children.Add(value);
        }
        return grid;
    }

    /// <summary>Карточка – общая для всех диалогов поверхность.</summary>
    protected static Border Card(Control content)
    {
        var card = new Border { Child = content };
        card.Classes.Add("card");
        return card;
    }

    protected void SetBody(params Control[] children)
    {
        var panel = new StackPanel { Spacing = 14, Margin = new Thickness(22) };
        foreach (var child in children) panel.Children.Add(child);
        // Replaces any earlier content. Horizontal scrolling is disabled so that wrapped text
        // stays within the fixed width.
        Content = new ScrollViewer { Content = panel, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
    }

    protected void OpenUrl(string url)
    {
        // The launch task is discarded without awaiting, so this catch only sees exceptions thrown
        // synchronously, such as a malformed string rejected by the Uri constructor.
        try { _ = Launcher.LaunchUriAsync(new System.Uri(url)); }
        catch { }
    }
}
