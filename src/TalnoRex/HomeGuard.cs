/*
 * Tells whether the running executable sits in the application's home folder
 * (AppService.GetAppHome), where the client must run from.
 */
using System;
using System.IO;

namespace TalnoRex
{
    public static class HomeGuard
    {
        public static bool isHome()
        {
            var processDir = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty) ?? string.Empty;
            var home = AppService.GetAppHome();
            var comparison = OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            var isHome = string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(processDir)),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(home)), comparison);
            if (!isHome)
            {
                Log.Error($"Application is not running from its home folder {home}.");
            }
            return isHome;
        }
    }
}
