/*
 * Holds process-wide static state (workstation record, UUID, token, check-print flag, updater
 * process) that Startup fills in a fixed order and then turns into a StartupResult. Startup runs
 * the guards, logs the environment, fetches the UUID, looks up the workstation, clears locks and
 * fetches a token. Only a valid token with a workstation record goes on to AutomaticUpdate.
 * AutomaticUpdate reports specs, compares the assembly's major.minor version with the server's,
 * and may download and launch updater.exe into the app home. The path helpers put that home under
 * the system drive root on Windows, or in the executable's folder on macOS and Linux.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
namespace TalnoRex
{
    public class StartupProgressUpdate
    {
        public string Message { get; } = "";
        public int CurrentStep { get; }
        public int MaxStep { get; }
        public bool IsWarning { get; }
        /// <summary>
        /// ProgressUpdate never passes isWarning, so every report it sends has IsWarning false.
        /// </summary>
        public StartupProgressUpdate(int current, int max, string message, bool isWarning = false)
        {
            CurrentStep = current;
            MaxStep = max;
            Message = message;
            IsWarning = isWarning;
        }
    }
    public static class AppService
    {
        /// <summary>
        /// Null until Startup fetches it; App and CheckPrintEnabled are both derived from it.
        /// </summary>
        public static WorkStation? WorkStationInfo { get; set; } = null;
        public static bool CheckPrintEnabled { get; set; } = false;
        /// <summary>
        /// Set by Startup before any AuthService call; AutomaticUpdate reuses it for ReportSpecs,
        /// PreUpdate and PostUpdate.
        /// </summary>
        public static string UUID { get; set; } = string.Empty;
        public static string Token { get; set; } = string.Empty;
        /// <summary>
        /// CBR is chosen only when a workstation record exists, its CBR flag is true and its ATWS
        /// flag is not true; a record with both flags true still yields ATWS.
        /// </summary>
        public static AppKind App
        {
            get
            {
                if (WorkStationInfo == null || WorkStationInfo.CBR == false || WorkStationInfo.ATWS == true)
                {
                    return AppKind.ATWS;
                }
                else
                {
                    return AppKind.CBR;
                }
            }
        }
        /// <summary>
        /// Set only when AutomaticUpdate starts updater.exe; Process.Start may leave it null.
        /// </summary>
        public static System.Diagnostics.Process? UpdaterProcess { get; set; } = null;

        /// <summary>
        /// A null progress sink is skipped silently; every caller here passes 5 as maxSteps.
        /// </summary>
        static private void ProgressUpdate(IProgress<StartupProgressUpdate>? progress, string message, int step, int maxSteps = 10)
        {
            if (progress != null)
            {
                progress.Report(new StartupProgressUpdate(step, maxSteps, message));
            }
        }

        /// <summary>
        /// Accepts only non-null strings with no underscore, some character that ToUpper changes,
        /// and at most 50 characters. "NOT_REGISTERED" fails on the underscore, while "abc123"
        /// passes. "123" fails because upper-casing leaves it unchanged.
        /// </summary>
        static bool IsTokenValid(string tok)
        {
            return tok != null && !tok.Contains("_") && tok != tok.ToUpper() && tok.Length <= 50;
        }

        public static float GetAppVersion()
        {
            var entryAssembly = Assembly.GetEntryAssembly();
            if (entryAssembly == null)
                return -1f;

            float appVer = -1f;
            var version = entryAssembly.GetName().Version;
            if (version != null)
            {
                // Invariant culture keeps "." as the decimal separator, so the parse works
                // whatever the machine's locale.
                appVer = float.Parse($"{version.Major}.{version.Minor}", System.Globalization.CultureInfo.InvariantCulture);
            }
            return appVer;
        }

        public static string GetAppProductName()
        {
            // Fallback order: product attribute, then assembly name, then the literal.
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            var productName = entryAssembly.GetCustomAttribute<AssemblyProductAttribute>()?.Product;

            // Explicit fallback to assembly name
            return productName ?? entryAssembly.GetName().Name ?? "ATWS Cashbook";
        }

        public static string GetAppConfiguration()
        {
            var entryAssembly = Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly();
            // An assembly without a configuration attribute is reported as "Release".
            var configuration = entryAssembly.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "Release";
            return configuration;
        }

        /// <summary>
        /// Windows only; other platforms log and throw instead of returning.
        /// </summary>
        public static string GetAppExecuteableName()
        {
            if (OperatingSystem.IsWindows())
            {
                // Return the actual executable name as started
                return Path.GetFileName(Environment.ProcessPath) ?? "cashbook.exe";
            }
            Log.Error($"GetAppExecuteableName is not supported on this platform.");
            throw new Exception($"GetAppExecuteableName is not supported on this platform.");
        }

        public static bool IsUpdaterProcess()
        {
            // Matches the running executable's file name case-insensitively; an unknown process
            // path gives an empty name, so the result is false.
            var processName = Path.GetFileName(Environment.ProcessPath ?? string.Empty);
            return string.Equals(processName, "updater.exe", StringComparison.OrdinalIgnoreCase);
        }
        
        public static string GetRootPath()
        {
            // Takes the drive root of the system folder, e.g. C:\Windows\System32 gives C:\; an
            // undeterminable root gives an empty string.
            return Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? string.Empty;
        }

        public static string GetTLGFolder()
        {
            // With root C:\ this is C:\TLG.
            return Path.Combine(GetRootPath(), "TLG");
        }

        /// <summary>
        /// AutomaticUpdate downloads updater.exe into this folder.
        /// </summary>
        public static string GetAppHome()
        {
            if (OperatingSystem.IsWindows())
            {
                // Example: C:\TLG\<product name>.
                var tlg_dir = Path.Combine(AppService.GetTLGFolder(), AppService.GetAppProductName());
                return tlg_dir;
            }
            else if (OperatingSystem.IsMacOS() || OperatingSystem.IsLinux())
            {
                var tlg_dir = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty) ?? string.Empty;
                return tlg_dir;
            }
            Log.Error($"GetAppHome is not supported on this platform.");
            // Platforms other than Windows, macOS and Linux throw rather than return a path.
            throw new Exception($"GetAppHome is not supported on this platform.");
        }

        public static async Task<StartupResult> Startup(IProgress<StartupProgressUpdate> progress)
        {
            
            // Logs are cleared first, so this run's log starts here.
            Log.ClearLogs();
            Log.Info("Starting Application.");

            // Counts the early reports 1 to 4; later reports jump straight to 5 (done) or 0
            // (failure).
            var currentStep = 1;

            //check if application is in tlg/cbkdesktop directory
            if (HomeGuard.isHome() == false || ProcessGuard.IsRunning())
            {
                // Either guard ends startup with Exit before fonts, UUID or any server call.
                return StartupResult.Exit;
            }
            
            //Check if process is updating
            if(await UpdaterGuard.IsUpdatingAsync(progress))
            {
                // The updater guard gets the progress sink and can report before startup exits.
                return StartupResult.Exit;
            }
                
            // Create font resolution
            SystemFontResolver.CreateFontResolver();

            //Aquire the UUID
            ProgressUpdate(progress, $"Starting Application", currentStep++, 5);
            Log.Info("Product: " + AppService.GetAppProductName());
            Log.Info("Version: " + AppService.GetAppVersion().ToString());
            Log.Info("Home: " + AppService.GetAppHome());
            Log.Info("Process path: " + Path.GetDirectoryName(Environment.ProcessPath));

            // The UUID must exist before every AuthService call below.
            UUID = HardwareService.GetSystemUuidNative();
            Log.Info($"Workstation ID: <{UUID}>");
            //Determine if the workstation is registered this time.
            WorkStationInfo = await AuthService.GetWorkStation(UUID);
            // App is derived from WorkStationInfo, so it is only meaningful after the lookup
            // above; ClearLock and GetToken both receive it.
            Log.Info($"App: {App}");

            ProgressUpdate(progress, $"Acquiring information...", currentStep++, 5);

            await AuthService.ClearLock(UUID, 0, App);
            Log.Info("Cleared locks.");

            ProgressUpdate(progress, $"Acquiring information...", currentStep++, 5);
            // Token is stored before it is classified, so sentinel strings stay in Token after
            // Startup returns.
            Token = await AuthService.GetToken(UUID, App);
            Log.Info("Retrieved token.");

            //Are we registered?
            ProgressUpdate(progress, $"Acquiring information...", currentStep++, 5);
            // Sentinels are checked before IsTokenValid, which would reject both anyway because
            // they contain underscores.
            if (Token == "NOT_REGISTERED")
            {
                //Not registered yet. Take back to the beginning process.
                Log.Warning("Workstation not registered. Starting Registration.");
                ProgressUpdate(progress, "Starting Registration", 5, 5);
                return StartupResult.RegisterWorkstation;
            }

            if (Token == "NOT_ACTIVE")
            {
                Log.Warning("Workstation flagged as inactive. Quitting.");
                // Returns without a final progress report.
                return StartupResult.Inactive;
            }

            if (IsTokenValid(Token))
            {
                //Set check printing status
                CheckPrintEnabled = WorkStationInfo?.check_printer_enabled ?? false;

                Log.Info("Retrieved workstation info.");
                Log.Info("Workstation name: " + WorkStationInfo?.name);
                Log.Info($"County: {WorkStationInfo?.county_number} - {WorkStationInfo?.county_name}");
                Log.Info($"Check Printing Allowed: {WorkStationInfo?.check_printer_enabled}");

                // Reported as done before the null check; a missing record then resets the bar to
                // step 0.
                ProgressUpdate(progress, "Starting Application", 5, 5);

                if (WorkStationInfo == null)
                {
                    Log.Error("Failed to fetch workstation information. Quitting.");
                    ProgressUpdate(progress, "Unexpected Result. Contact Ralnenia Technologies for support.", 0, 5);
                    // Holds the failure message on screen for 5000 ms before returning Failed.
                    await Task.Delay(5000);
                    return StartupResult.Failed;
                }
                
                //Determin if we can perform automatic updates.
                if (await AutomaticUpdate(progress))
                {
                    //started an update. Quit this app.
                    return StartupResult.Updated;
                }

                //OK...go to the main window!
                Log.Info("Application loaded. Showing Main Window.");
                // Only reached when AutomaticUpdate returned false.
                ProgressUpdate(progress, "Complete", 5, 5);
                return StartupResult.Start;
            }
            else
            {
                //dunno how we got here...quit
                Log.Error("Failed to get expected token.");
                // Any token that is neither a sentinel nor valid lands here, e.g. an empty string
                // or an all-uppercase value.
                ProgressUpdate(progress, $"Unexpected Result. Contact Ralnenia Technologies for support.", 0, 5);
                await Task.Delay(5000);
                return StartupResult.Failed;
            }
        }

        /// <summary>
        /// Returns true only when the updater process was started; Startup then exits with Updated.
        /// Every skip or failure returns false so startup continues.
        /// </summary>
        public static async Task<bool> AutomaticUpdate(IProgress<StartupProgressUpdate>? progress)
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            
            // Steps are pre-incremented, so at most 3 of 5 are reached; failure reports jump to 5
            // of 5.
            int currentUpdateStep = 0;
            int maxUpdateSteps = 5;

            //be sure we have the latest workstation details
            //get the osVersino
            ProgressUpdate(progress, $"Checking for updates...", ++currentUpdateStep, maxUpdateSteps);
            var osVersion = HardwareService.GetOSVersion();
            // If the spec report fails, both the update and the version sync at the end are
            // skipped.
            if (!await AuthService.ReportSpecs(UUID, osVersion, 10f))
            {
                return false;
            }
            var response = await AuthService.PreUpdate(UUID);
            if (response == null)
            {
                Log.Warning("Could not retrieve latest version inforamtion from web.");
                return false;
            }
            var appVer = AppService.GetAppVersion();
            // Example: running 2.4 against server 2.5 enters the update branch; an equal or higher
            // running version goes straight to the version sync.
            if (appVer < response.Version)
            {
                //Look at if the auto-update is turned on.
                if (WorkStationInfo?.autoUpdate ?? false)
                {
                    //Download the latest update. When the dowload is complete open the NEW application
                    //and quit
                    Log.Info($"Updating application from version {appVer} to {response.Version}");
                    ProgressUpdate(progress, $"Downloading Update", ++currentUpdateStep, maxUpdateSteps);
                    if (OperatingSystem.IsWindows())
                    {
                        //Windows...
                        var desktopDir = GetAppHome();


                        // The file name matches the one IsUpdaterProcess checks for.
                        var updaterPath = Path.Combine(desktopDir, "updater.exe");

                        // A download call that reports false and a file missing afterwards are
                        // both treated as failure.
                        if (await AuthService.DownloadFile(response.Location, updaterPath) == false || !File.Exists(updaterPath))
                        {
                            ProgressUpdate(progress, $"Failed to download update. Continuing.", maxUpdateSteps, maxUpdateSteps);
                            Log.Error("Failed to download update. Continuing.");
                            return false;
                        }

                        ProgressUpdate(progress, $"Launching updater...", ++currentUpdateStep, maxUpdateSteps);

                        try
                        {
                            UpdaterProcess = System.Diagnostics.Process.Start(updaterPath);

                        }
                        catch (Exception ex)
                        {
                            Log.Error("Failed to launch updater. Continuing.");
                            Log.Error(ex.Message);
                            ProgressUpdate(progress, $"Failed to start update. Continuing.", maxUpdateSteps, maxUpdateSteps);
                            return false;
                        }
                        
                        // Process.Start may return null without throwing; that counts as not
                        // updated.
                        return UpdaterProcess != null; //Let it continue



                    }
                    else if (OperatingSystem.IsMacOS())
                    {
                        //Update later...
                        Log.Info("Mac OS does not currently support automatic updates.");
                        return false;
                    }
                    else
                    {
                        throw new Exception("Operating System is not supported.");
                    }
                    
                }
            }
            // Example: running 2.5 while the record says 2.4 sends 2.5 to PostUpdate.
            if (appVer != WorkStationInfo?.version)
            {
                //config change. Post update after download.
                await AuthService.PostUpdate(UUID, appVer);
            }
            return false;
        }
    }
}
