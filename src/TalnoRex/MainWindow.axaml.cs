/*
 * Main menu handlers: Login stores a fetched token in the shared AppService state, then opens the
 * portal with it in the default browser. Settings and About hide this window, open a child at its
 * position and show this window again when the child closes. The check queue opens as an owned
 * window instead, and Exit shuts the desktop application down.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using System;

namespace TalnoRex;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Any failure fetching the token or launching the browser is caught below and only logged.
    /// </summary>
    private async void LoginButton_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Retrieves and saves token.
            AppService.Token = await AuthService.GetToken(AppService.UUID, AppService.App);

            // Loads the login URL with the token.
            Uri uriToLaunch = new Uri($"https://portal.example/login.php?auth={AppService.Token}");

            var topLevel = TopLevel.GetTopLevel(this);
            // With no top level, the token is still saved but no browser opens.
            if (topLevel != null)
            {
                // Launches the default browser.
                await topLevel.Launcher.LaunchUriAsync(uriToLaunch);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
        }
    }

    private void SettingsButton_Click(object? sender, RoutedEventArgs e)
    {
        SettingsWindow settingsWindow = new SettingsWindow();
        // Hooked before Hide, so closing the child brings this window back.
        settingsWindow.Closed += (_, _) => Show();
        settingsWindow.Position = Position;
        Hide();
        settingsWindow.Show();
    }

    private void AboutButton_Click(object? sender, RoutedEventArgs e)
    {
        AboutWindow aboutWindow = new AboutWindow();
        aboutWindow.Closed += (_, _) => Show();
        aboutWindow.Position = Position;
        Hide();
        aboutWindow.Show();
    }

    public void ExitButton_Click(object? sender, RoutedEventArgs e)
    {

        // Shutdown runs only under the classic desktop lifetime; otherwise the click does nothing.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.Shutdown();
        }

    }

    private void ViewPrintCheckButton_Click(object? sender, RoutedEventArgs e)
    {
        new CheckQueueWindow().Show(this);
    }
}
