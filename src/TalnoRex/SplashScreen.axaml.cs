/*
 * A startup splash window that acts as its own binding source and shows the progress that
 * AppService.Startup reports. The startup work runs on a pool thread, and the Progress callback
 * puts each report back on the UI thread. The Loaded handler then acts on the StartupResult.
 * RegisterWorkstation opens a registration dialog, Updated waits for the updater's window, and
 * Start shows the main window and closes the splash.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Threading.Tasks;

namespace TalnoRex
{
    public partial class SplashScreen : Window
    {
        /// <summary>
        /// Defaults to true, so the progress bar stays indeterminate until the first progress
        /// report arrives.
        /// </summary>
        public static readonly StyledProperty<bool> IsLoadingProperty =
            AvaloniaProperty.Register<SplashScreen, bool>(nameof(IsLoading), true);

        public bool IsLoading
        {
            get => GetValue(IsLoadingProperty);
            set => SetValue(IsLoadingProperty, value);
        }

        public static readonly StyledProperty<string> StatusTextProperty =
            AvaloniaProperty.Register<SplashScreen, string>(nameof(StatusText), "Initializing...");

        public string StatusText
        {
            get => GetValue(StatusTextProperty);
            set => SetValue(StatusTextProperty, value);
        }

        /// <summary>
        /// CurrentStep and MaxStep feed the progress bar's Value and Maximum and both start at 0.
        /// </summary>
        public static readonly StyledProperty<int> CurrentStepProperty =
            AvaloniaProperty.Register<SplashScreen, int>(nameof(CurrentStep), 0);

        public int CurrentStep
        {
            get => GetValue(CurrentStepProperty);
            set => SetValue(CurrentStepProperty, value);
        }

        public static readonly StyledProperty<int> MaxStepProperty =
            AvaloniaProperty.Register<SplashScreen, int>(nameof(MaxStep), 0);

        public int MaxStep
        {
            get => GetValue(MaxStepProperty);
            set => SetValue(MaxStepProperty, value);
        }

        public static readonly StyledProperty<string> HeaderTextProperty =
            AvaloniaProperty.Register<SplashScreen, string>(nameof(HeaderText), "Starting TELDEVIK / Cashbook");

        public string HeaderText
        {
            get => GetValue(HeaderTextProperty);
            set => SetValue(HeaderTextProperty, value);
        }

        /// <summary>
        /// Drives both the warning icon's visibility and the warning style class on the status
        /// text.
        /// </summary>
        public static readonly StyledProperty<bool> IsWarningProperty =
            AvaloniaProperty.Register<SplashScreen, bool>(nameof(IsWarning), false);

        public bool IsWarning
        {
            get => GetValue(IsWarningProperty);
            set => SetValue(IsWarningProperty, value);
        }

        /// <summary>
        /// DataContext is set to the window itself so the compiled XAML bindings resolve against
        /// these styled properties. The updater variant of the header is chosen before the window
        /// is shown.
        /// </summary>
        public SplashScreen()
        {
            InitializeComponent();
            DataContext = this;

            if (AppService.IsUpdaterProcess())
            {
                HeaderText = "Updating TELDEVIK / Cashbook";
                StatusText = "Preparing update...";
            }
        }

        private void Window_Opened(object? sender, EventArgs e)
        {
            StartupTiming.Mark("SplashScreen Opened (displayed)");
        }

        private async void Window_Loaded(object? sender, RoutedEventArgs e)
        {
            // The Progress is built here on the UI thread, so it posts its callbacks back to that
            // thread while Startup runs on a pool thread. Any report switches the bar from
            // indeterminate to determinate.
            var progressHandler = new Progress<StartupProgressUpdate>(info =>
            {
                IsLoading = false;
                MaxStep = info.MaxStep;
                CurrentStep = info.CurrentStep;
                StatusText = info.Message;
                IsWarning = info.IsWarning;
            });

            try
            {
                StartupResult result = StartupResult.Failed;
                // Task.Run keeps the startup work off the UI thread, and the await resumes on the
                // UI thread, so the window work below runs there.
                await Task.Run(async () =>
                {
                    result = await AppService.Startup(progressHandler);
                });

                // Only a registration result of exactly "OK" continues to Start, and every other
                // value becomes Failed.
                if (result == StartupResult.RegisterWorkstation)
                {
                    var registerWindow = new RegistrationWindow();
                    await registerWindow.ShowDialog(this);
                    result = registerWindow.RegistrationResult == "OK"
                        ? StartupResult.Start
                        : StartupResult.Failed;
                }

                // WaitForUpdaterAsync can return Start when the updater dies early, so the Start
                // check below also handles that fallback.
                if (result == StartupResult.Updated)
                {
                    result = await WaitForUpdaterAsync();
                }

                if (result == StartupResult.Start)
                {
                    // ShowMainWindow closes the splash itself, so this path returns here to avoid
                    // a second Close.
                    ShowMainWindow();
                    return;
                }
                if (result == StartupResult.Updated)
                {
                    Log.Info("Exit for update.");
                }
                else if (result != StartupResult.Exit)
                {
                    IsLoading = true;
                    StatusText = "Failed to load application. Contact Ralnenia Technologies for support.";
                    await Task.Delay(5000);
                }

                Close();
            }
            catch (Exception ex)
            {
                OnInitializationError(ex);
            }
        }

        /// <summary>
        /// The main window is registered with the desktop lifetime and shown before the splash
        /// closes, so an open window remains at every moment.
        /// </summary>
        private void ShowMainWindow()
        {
            var mainWindow = new MainWindow();

            if (Application.Current?.ApplicationLifetime is
                Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
            {
                desktop.MainWindow = mainWindow;
            }

            mainWindow.Show();
            Close();
        }

        /// <summary>
        /// Returns Updated at once when no updater process is known or when the updater's window
        /// becomes visible. If the updater exits first, it returns Start after showing a warning.
        /// </summary>
        private async Task<StartupResult> WaitForUpdaterAsync()
        {
            var process = AppService.UpdaterProcess;
            if (process == null)
            {
                return StartupResult.Updated;
            }

            IsLoading = true;
            IsWarning = false;
            StatusText = "Launching updater...";

            // The callback replaces the status text with a still-working message, and its timing
            // is governed by StillWorkingAfter.
            var waitResult = await ProcessHandoff.WaitForWindowAsync(process, ProcessHandoff.StillWorkingAfter, () =>
            {
                StatusText = "Still working. The first start after an update can take a few minutes.";
            });

            if (waitResult == ProcessHandoff.WaitResult.WindowVisible)
            {
                // The updater showed its window, so it has taken over.
                Log.Info("Updater window is visible.");
                return StartupResult.Updated;
            }
            else
            {
                // The updater exited before it could show a window.
                Log.Error("Updater exited before showing a window. Continuing without updating.");
                AppService.UpdaterProcess = null;
                IsWarning = true;
                StatusText = "The update could not be started. Continuing...";
                // The three-second pause keeps the warning readable before the main window
                // replaces the splash.
                await Task.Delay(3000);
                IsWarning = false;
                return StartupResult.Start;
            }
        }

        /// <summary>
        /// The full exception text, including the stack trace, goes to the log, and only the
        /// message is shown on the splash, which stays open.
        /// </summary>
        private void OnInitializationError(Exception ex)
        {
            Log.Error(ex.ToString());
            StatusText = "Failed: " + ex.Message;
        }
    }
}
