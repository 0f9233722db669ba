/*
 * Runs the update when this process is the downloaded updater (AppService.IsUpdaterProcess):
 * it waits for the running client to close, copies itself over the client's executable in the
 * home folder and starts the new client. A normal client start passes straight through.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace TalnoRex
{
    public static class UpdaterGuard
    {
        private const string ClientExecutable = "cashbook.exe";

        /// <summary>
        /// Returns true when this process was the updater and has handed over to the updated
        /// client, so the caller must exit.
        /// </summary>
        public static async Task<bool> IsUpdatingAsync(IProgress<StartupProgressUpdate>? progress)
        {
            if (!AppService.IsUpdaterProcess())
            {
                return false;
            }

            progress?.Report(new StartupProgressUpdate(1, 3, "Waiting for the client to close..."));
            foreach (var client in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ClientExecutable)))
            {
                await client.WaitForExitAsync();
            }

            progress?.Report(new StartupProgressUpdate(2, 3, "Installing update..."));
            var clientPath = Path.Combine(AppService.GetAppHome(), ClientExecutable);
            File.Copy(Environment.ProcessPath ?? string.Empty, clientPath, true);
            Log.Info($"Installed update to {clientPath}.");

            progress?.Report(new StartupProgressUpdate(3, 3, "Starting updated client..."));
            Process.Start(clientPath);
            return true;
        }
    }
}
