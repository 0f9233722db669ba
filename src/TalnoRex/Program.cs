/*
 * Entry point that configures Avalonia (platform detection, redirection-surface composition on
 * Win32, Inter font, trace logging) and runs the classic desktop lifetime. ProcessGuard.Shutdown
 * runs in a finally block, so it is called whether the lifetime returns normally or throws.
 */
using System;
using System.Runtime;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using System.Diagnostics;
using System.Net.Http;
using Avalonia.Media;

namespace TalnoRex;

class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
                    
        // Timing marks bracket the builder setup so its cost shows separately.
        StartupTiming.Mark("Process entry (Main)");

        var builder = BuildAvaloniaApp();

        StartupTiming.Mark("AppBuilder configured");
        try
        {

            builder.StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // Runs even when the desktop lifetime throws.
            ProcessGuard.Shutdown();
        }
    }

    
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .With(new Win32PlatformOptions
            {
                CompositionMode = new[]
                {
                        Win32CompositionMode.RedirectionSurface
                }
            })
            .WithInterFont()
            .LogToTrace();
}
