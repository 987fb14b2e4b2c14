using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using SpecialServices;
using Xunit;

namespace Tests
{
	public class ConsoleTests
	{
		/// <summary>
		/// Starts the journaling console as its start command does, under the test's X display.
		/// </summary>
		private static Process startConsole(Workspace pSpace)
		{
			var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GwJrnForm.exe") + "\"");
			info.WorkingDirectory = pSpace.Dir;
			info.UseShellExecute = false;
			info.EnvironmentVariables["GROUPWISE_DOMAIN"] = pSpace.Domain;
			return Process.Start(info);
		}

		private static bool waitFor(Func<bool> pCondition, int pSeconds)
		{
			for (int i = 0; i < pSeconds * 4 && !pCondition(); i++)
				Thread.Sleep(250);
			return pCondition();
		}

		[Fact]
		public void OneConsoleRunsAndItsTimerStartsTheAgentAndWatchesItToItsEnd()
		{
			using (Workspace space = new Workspace("TimingMethod=interval", "JournalInterval=2",
				"AgentProg=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GwJrnAgent.exe")))
			{
				space.MakeDomain("ann");
				EvraRex.UserListLoader.updateUserList();
				using (Process console = startConsole(space))
				{
					try
					{
						Assert.True(waitFor(() => space.Log.Contains("Total Memory (After GC)"), 60), space.Log);
						string log = space.Log;
						Assert.True(log.IndexOf("[GwJrnForm] Total Memory (Before Journaling)") < log.IndexOf("[GwJrnAgent] Agent started"));
						int ended = log.IndexOf("[GwJrnAgent] Agent ended gracefully");
						Assert.True(ended >= 0 && ended < log.IndexOf("[GwJrnForm] Total Memory (After Journaling)"));
						Assert.DoesNotContain("Restarting journal agent", log);
						using (SingleProgramInstance second = new SingleProgramInstance("x5k6yz"))
							Assert.False(second.IsSingleInstance);
					}
					finally
					{
						console.Kill();
						console.WaitForExit();
					}
				}
				using (SingleProgramInstance next = new SingleProgramInstance("x5k6yz"))
					Assert.True(next.IsSingleInstance);
			}
		}
	}
}
