using Avalonia;

namespace TachoCardBridge.App;

public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var sole = SingleInstance.TryAcquire(out var detail);
        FileLog.Write("[start] " + detail);
        if (!sole)
            return;
        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            SingleInstance.Release();
        }
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
