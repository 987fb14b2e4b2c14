/*
 * Tests the journaling console and the test-mail program. One test starts the console as its own
 * process. Another hosts the console form on an STA thread in this process, so that its message
 * loop can be probed while it watches the agent. Progress is seen only through the shared log
 * file, which waitFor polls. The ordering checks rely on the console and agent entries sharing
 * that log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using SpecialServices;
using Xunit;

namespace Tests
{
	public class ConsoleTests
	{
		/// <summary>
		/// Polls four times a second, so 60 seconds means at most 240 sleeps. The last check runs
		/// after the loop, so a condition that becomes true at the final moment still counts.
		/// </summary>
		private static bool waitFor(Func<bool> pCondition, int pSeconds)
		{
			for (int i = 0; i < pSeconds * 4 && !pCondition(); i++)
				Thread.Sleep(250);
			return pCondition();
		}

		[Fact]
		public void OneConsoleRunsAndItsTimerStartsTheAgentAndWatchesItToItsEnd()
		{
			// The agent's full path beside the tests is given, because the console runs from the
			// workspace folder.
			using (Workspace space = new Workspace("TimingMethod=interval", "JournalInterval=2",
				"AgentProg=" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GwJrnAgent.exe")))
			{
				space.MakeDomain("ann");
				EvraRex.UserListLoader.updateUserList();
				using (Process console = space.Start("GwJrnForm.exe", false))
				{
					try
					{
						// The "After GC" entry marks the end of one journaling run.
						Assert.True(waitFor(() => space.Log.Contains("Total Memory (After GC)"), 60), space.Log);
						string log = space.Log;
						// The console's before-journaling entry must come before the agent's
						// start. The agent's graceful end must come before the console's
						// after-journaling entry.
						Assert.True(log.IndexOf("[GwJrnForm] Total Memory (Before Journaling)") < log.IndexOf("[GwJrnAgent] Agent started"));
						int ended = log.IndexOf("[GwJrnAgent] Agent ended gracefully");
						Assert.True(ended >= 0 && ended < log.IndexOf("[GwJrnForm] Total Memory (After Journaling)"));
						Assert.DoesNotContain("Restarting journal agent", log);
						// While the console runs, a second instance under its identifier is
						// refused; once the console process is killed, its lock is released.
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

		[Fact]
		public void TheConsoleAnswersWhileItWatchesTheAgentAndRestartsAnIdleOne()
		{
			using (Workspace space = new Workspace("TimingMethod=interval", "JournalInterval=1",
				"MaxAgentIdleTime=10000000", "MaxRestartCount=1"))
			{
				space.Set("AgentProg", space.Dir + "idle-agent.sh");
				File.WriteAllText(space.Dir + "idle-agent.sh", "#!/bin/sh\nexec sleep 60\n");
				Process.Start("chmod", "+x " + space.Dir + "idle-agent.sh").WaitForExit();
				// The console runs in this process, so that its thread can be asked to answer.
				EvraRex.GwJrnForm form = null;
				Thread screen = new Thread(() => { form = new EvraRex.GwJrnForm(); Application.Run(form); });
				screen.SetApartmentState(ApartmentState.STA);
				screen.Start();
				try
				{
					Assert.True(waitFor(() => space.Log.Contains("Total Memory (Before Journaling)"), 30), space.Log);
					// The empty delegate completes within 3 seconds only if the form's thread
					// keeps handling messages while it waits on the agent.
					Assert.True(form.BeginInvoke(new Action(() => { })).AsyncWaitHandle.WaitOne(3000));
					Assert.True(waitFor(() => space.Log.Contains("Restarting journal agent (1)"), 30), space.Log);
					Assert.Contains("Journal agent has been idle for 1 seconds", space.Log);
				}
				finally
				{
					// The run ends after its restart wait; its next one is a day away.
					space.Set("TimingMethod", "schedule");
					space.Set("JournalSchedule", DateTime.Now.AddHours(-1).ToString("HH:mm:ss"));
					// Waits up to 90 seconds for the run to finish before the form is closed on
					// its own thread. Join then waits for Application.Run to return.
					Assert.True(waitFor(() => space.Log.Contains("Total Memory (After GC)"), 90), space.Log);
					form.Invoke(new Action(form.Close));
					screen.Join();
				}
			}
		}

		[Fact]
		public void TestMailSettingSendsTheTestMailToTheJournalAddress()
		{
			using (Workspace space = new Workspace())
			using (SmtpSink sink = new SmtpSink())
			using (Process program = space.Start("TestMailSetting.exe", false))
			{
				try
				{
					// The sink's thread adds mails under this same lock.
					Assert.True(waitFor(() => { lock (sink.Mails) return sink.Mails.Count > 0; }, 60));
					Assert.Single(sink.Mails);
					Assert.Equal("MAIL FROM:<gwjournal@example.com>\nRCPT TO:<journal@example.com>\n", sink.Envelopes[0]);
					Assert.Equal("Test", sink.Mails[0].Subject);
					Assert.Equal("Test", sink.Mails[0].TextBody.Trim());
				}
				finally
				{
					if (!program.HasExited)
						program.Kill();
					program.WaitForExit();
				}
			}
		}
	}
}
