using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Fluent;
using VelbeVel.Core;
using VelbeVel.Core.Localization;
using VelbeVel.Core.Suite;
using VelbeVel.Launcher.Views;
using VelbeVel.UI;

namespace VelbeVel.Launcher;

/// <summary>The launcher's application: its settings, its library, its window and its tray icon.</summary>
public sealed class LauncherApp : Application
{
  public static readonly JsonSettingsStore<Settings> SettingsStore = new(AppInfo.Identity);
  public static Settings Settings { get; } = SettingsStore.Load();

  public static new LauncherApp? Current => Application.Current as LauncherApp;

  public Library Library { get; private set; } = null!;
  public MainWindow Window { get; private set; } = null!;

  /// <summary>Any answer to the privacy question is saved at once.</summary>
  public static void ApplyPrivacy(bool usage, bool errors)
  {
    Settings.ApplyPrivacy(usage, errors);
    SettingsStore.Save(Settings);
  }

  public override void Initialize()
  {
    Name = AppInfo.Identity.Name;
    Languages.Set(Settings.Language);
    Styles.Add(new FluentTheme());
    Styles.Add(DockTheme.Styles);
    DockTheme.SetAppearance(this, Enum.TryParse<Appearance>(Settings.Appearance, out var mode) ? mode : Appearance.System);
  }

  public override void OnFrameworkInitializationCompleted()
  {
    // Each program of the suite writes its own line; About lists the others.
    new SuiteRegistry().Register(AppInfo.Identity.Name, AppInfo.Version, Environment.ProcessPath ?? "");
    Library = new Library();
    Window = new MainWindow(Library, new StartOptions());
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      // With KeepInTray the window only hides on close, so closing it ends the program otherwise.
      desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
      desktop.MainWindow = Window;
      // The window's size and the minutes counted since the last save are kept on the way out.
      desktop.Exit += (_, _) => SettingsStore.Save(Settings);
    }

    var show = new NativeMenuItem(Text.T("tray.show"));
    show.Click += (_, _) => ShowWindow();
    var exit = new NativeMenuItem(Text.T("menu.exit"));
    exit.Click += (_, _) => Exit();
    var tray = new TrayIcon { Icon = AppInfo.Icon, ToolTipText = AppInfo.Identity.Name, Menu = new NativeMenu { show, exit } };
    tray.Clicked += (_, _) => ShowWindow();
    TrayIcon.SetIcons(this, new TrayIcons { tray });

    base.OnFrameworkInitializationCompleted();
  }

  public void ShowWindow()
  {
    if (Window.WindowState == WindowState.Minimized) Window.WindowState = WindowState.Normal;
    Window.Show();
    Window.Activate();
  }

  public void Exit()
  {
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop) desktop.Shutdown();
    else Window.Close();
  }
}
