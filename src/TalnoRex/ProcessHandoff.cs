/*
 * Waits for a started process to take over the screen: WaitForWindowAsync polls until the process
 * shows a main window (WindowVisible) or exits (Exited), and calls a callback once when the wait
 * has lasted StillWorkingAfter. An unset WaitResult equals WindowVisible, its zero value.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace TalnoRex
{
	public static class ProcessHandoff
	{
		public enum WaitResult
		{
			WindowVisible,
			Exited
		}

		public static readonly TimeSpan StillWorkingAfter = TimeSpan.FromSeconds(15);

		private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

		public static async Task<WaitResult> WaitForWindowAsync(Process process, TimeSpan stillWorkingAfter, Action onStillWorking)
		{
			var waited = Stopwatch.StartNew();
			var reported = false;
			while (true)
			{
				process.Refresh();
				if (process.HasExited)
				{
					return WaitResult.Exited;
				}
				if (process.MainWindowHandle != IntPtr.Zero)
				{
					return WaitResult.WindowVisible;
				}
				if (!reported && waited.Elapsed >= stillWorkingAfter)
				{
					reported = true;
					onStillWorking();
				}
				await Task.Delay(PollInterval);
			}
		}
	}
}
