/*
 * Starts the Avalonia application by loading its XAML, registering a theme-dependent logo resource
 * and, on desktop lifetimes, making a splash screen the first main window. It also defines a
 * one-way converter that turns image bytes into a bitmap for bindings.
 */
using System;
using System.Globalization;
using System.IO;
using TalnoRex;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Svg;

namespace TalnoRex
{
    public class App : Avalonia.Application
    {
        public override void Initialize()
        {
            AvaloniaXamlLoader.Load(this);
            StartupTiming.Mark("App.Initialize complete (XAML loaded)");
        }

        public override void OnFrameworkInitializationCompleted()
        {
            // Registering before the splash screen is constructed means the LogoImage key already
            // exists when that window loads.
            RegisterThemedLogo();
            StartupTiming.Mark("Themed logo registered");

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                // Show the splash screen as the initial main window.
                var boot = new SplashScreen();
                StartupTiming.Mark("SplashScreen constructed");
                // Only the classic desktop lifetime gets a main window here; other lifetimes go
                // straight on to the base call.
                desktop.MainWindow = boot;
            }

            base.OnFrameworkInitializationCompleted();
            StartupTiming.Mark("OnFrameworkInitializationCompleted returned");
        }

        // Exposes the local SVG as two named theme-variant logo images. Avalonia resolves
        // LogoImage from the Light/Dark variant at runtime, so the AXAML points at the
        // friendly key instead of the underlying asset file.
        private void RegisterThemedLogo()
        {
            IImage logoWhite = LoadSvg("avares://cashbook/assets/images/LT_Logo_Wide_1C_White.svg");
            IImage logoColor = LoadSvg("avares://cashbook/assets/images/LT_Logo_Wide_3C.svg");

            // Light gets the color logo and Dark the white one under the same key, so switching
            // variants swaps the image without touching the AXAML.
            Resources.ThemeDictionaries[ThemeVariant.Light] = new ResourceDictionary { ["LogoImage"] = logoColor };
            Resources.ThemeDictionaries[ThemeVariant.Dark] = new ResourceDictionary { ["LogoImage"] = logoWhite };
        }

        private static IImage LoadSvg(string avaresUri)
        {
            return new SvgImage { Source = SvgSource.Load(AssetLoader.Open(new Uri(avaresUri))) };
        }
    }

    public class BytesToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Null, non-byte values and empty arrays all yield null, so the bound image shows
            // nothing.
            if (value is byte[] bytes && bytes.Length > 0)
            {
                try
                {
                    using var ms = new MemoryStream(bytes);
                    return new Bitmap(ms);
                }
                catch
                {
                    // Bytes that cannot be decoded as an image also yield null instead of throwing
                    // into the binding.
                    return null;
                }
            }
            return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("Converting from Bitmap back to bytes is not supported.");
        }
    }
}
