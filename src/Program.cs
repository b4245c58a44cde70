using Avalonia;
using Velopack;

namespace Spine;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // Velopack's install/update hooks must run before anything else.
        VelopackApp.Build().Run();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace()
            // An empty blacklist lets Mesa's software renderer (llvmpipe) draw the 3-D hands.
            .With(new X11PlatformOptions { GlxRendererBlacklist = new List<string>() });
}
