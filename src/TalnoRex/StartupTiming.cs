/*
 * Logs named startup milestones with the milliseconds elapsed since the process started.
 */
using System;
using System.Diagnostics;

namespace TalnoRex
{
    public static class StartupTiming
    {
        public static void Mark(string milestone)
        {
            var elapsed = DateTime.Now - Process.GetCurrentProcess().StartTime;
            Log.Debug($"Startup +{elapsed.TotalMilliseconds:0} ms: {milestone}");
        }
    }
}
