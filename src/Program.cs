/*
 * Boots the Avalonia desktop lifetime for App, detecting the platform and logging to trace output.
 */
using Avalonia;

namespace DorviVel.StationBridge;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
