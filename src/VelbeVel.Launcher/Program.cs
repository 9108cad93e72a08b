using Avalonia;
using Avalonia.Threading;
using VelbeVel.Core.Windows;

namespace VelbeVel.Launcher;

public static class Program
{
  [STAThread]
  public static int Main(string[] args)
  {
    SingleInstance? instance = null;
    if (OperatingSystem.IsWindows())
    {
      // A second start hands its arguments to the first one, which shows its window, and ends.
      instance = SingleInstance.TryAcquire(AppInfo.Identity);
      if (instance is null) return SingleInstance.RequestShow(AppInfo.Identity, args) ? 0 : 1;
      instance.ListenForShowRequests(_ => Dispatcher.UIThread.Post(() => LauncherApp.Current?.ShowWindow()),
        AppInfo.Identity);
    }

    // Sent from the thread pool, so a crash on the UI thread cannot wait on itself.
    AppDomain.CurrentDomain.UnhandledException += (_, e) =>
    {
      if (e.ExceptionObject is Exception ex)
        Task.Run(() => AppInfo.Errors.SendAsync(LauncherApp.Settings, ex, fatal: true)).Wait();
    };

    using (instance)
      return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
  }

  public static AppBuilder BuildAvaloniaApp() =>
    AppBuilder.Configure<LauncherApp>().UsePlatformDetect().LogToTrace();
}
