/*
 * Answers questions about this machine: its installed printers, a stable machine id, the OS
 * version, and the folders for the log file and cached check files. It also opens a text file in
 * the system's default viewer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TalnoRex
{
    public static class HardwareService
    {
        /// <summary>
        /// On Windows the installed printers; elsewhere the destinations that `lpstat -e` lists.
        /// No lpstat, or one that fails, gives an empty list.
        /// </summary>
        public static List<string> GetAvailablePrinters()
        {
            if (OperatingSystem.IsWindows())
            {
                return PrinterSettings.InstalledPrinters.Cast<string>().ToList();
            }

            try
            {
                var output = RunCommand("lpstat", "-e");
                return output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
            catch (Exception ex)
            {
                Log.Error("Could not list printers: " + ex.Message);
                return new List<string>();
            }
        }

        public static void OpenTextFile(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        /// <summary>
        /// Worked out, and its folder created, once per run: Log asks for it on every line.
        /// </summary>
        private static readonly Lazy<string> _logFilePath = new Lazy<string>(() =>
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                Environment.SpecialFolderOption.Create), AppService.GetAppProductName());
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "cashbook.log");
        });

        public static string GetLogFilePath() => _logFilePath.Value;

        public static string GetCacheDirectory()
        {
            var folder = Path.Combine(Path.GetTempPath(), AppService.GetAppProductName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The machine id the OS keeps: MachineGuid on Windows, the platform UUID on macOS, and on
        /// Linux the DMI product UUID when readable, else /etc/machine-id.
        /// </summary>
        public static string GetSystemUuidNative()
        {
            if (OperatingSystem.IsWindows())
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            if (OperatingSystem.IsMacOS())
            {
                var output = RunCommand("ioreg", "-rd1 -c IOPlatformExpertDevice");
                var line = output.Split('\n').FirstOrDefault(l => l.Contains("IOPlatformUUID")) ?? string.Empty;
                return line.Split('"', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Trim() ?? string.Empty;
            }
            foreach (var path in new[] { "/sys/class/dmi/id/product_uuid", "/etc/machine-id" })
            {
                try
                {
                    var id = File.ReadAllText(path).Trim();
                    if (id.Length > 0)
                    {
                        return id;
                    }
                }
                catch (Exception)
                {
                    // Not readable by this user; try the next source.
                }
            }
            return string.Empty;
        }

        public static string GetOSVersion()
        {
            return RuntimeInformation.OSDescription;
        }

        private static string RunCommand(string fileName, string arguments)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var process = Process.Start(startInfo) ?? throw new InvalidOperationException($"Failed to start {fileName}.");
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            if (process.ExitCode != 0)
            {
                throw new InvalidOperationException($"{fileName} exited with code {process.ExitCode}.");
            }
            return output;
        }
    }
}
