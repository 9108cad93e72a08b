using Avalonia.Controls;

namespace VelbeVel.Launcher.Views;

/// <summary>Layout helpers that return the control, so a tree can be written in one expression.</summary>
public static class ControlExtensions
{
    public static T WithDock<T>(this T control, Dock dock) where T : Control
    {
        DockPanel.SetDock(control, dock);
        return control;
    }

    public static T Set<T>(this T control, Action<T> change) where T : Control
    {
        change(control);
        return control;
    }
}
