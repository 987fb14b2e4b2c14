/*
 * Runs a hidden tray console that launches an external journal agent program on a timer, watches
 * it, restarts it when asked, and cleans logs once a day. The journal timer fires on a worker
 * thread and runs the agent in a loop until it exits with a code other than 1 or the restart limit
 * from GlobalConfig is reached. It then re-arms itself from the configured schedule or interval. A
 * separate log-cleaning timer runs on the form's thread, first at the coming midnight and then
 * every 24 hours. The tray menu offers Exit, which stops both timers and kills the agent, and
 * Configure, which starts a separate configuration program.
 */
using System;
using System.IO;
using System.Timers;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using System.Diagnostics;
using System.Net.Sockets;
using System.Net.Mail;
using SpecialServices;

namespace EvraRex
{
	public class GwJrnForm : System.Windows.Forms.Form
	{

		private System.Timers.Timer journalTimer, cleanLogTimer;
		/// <summary>
		/// Set while a journal run is in progress. The Elapsed handler returns at once if it is
		/// already set, and the Exit handler only kills the agent while it is set.
		/// </summary>
		private bool isRunning;
		/// <summary>
		/// 24 hours in milliseconds, used for every log clean after the first, which is timed to
		/// midnight.
		/// </summary>
		private int daily_interval = 86400000;
		private System.Windows.Forms.NotifyIcon notifyIcon1;
		private System.Windows.Forms.MenuItem menuItem1;
		private System.Windows.Forms.MenuItem menuItem2;
		private System.Windows.Forms.ContextMenu contextMenu1;
		private System.ComponentModel.IContainer components;
        static private Logger logger = new Logger("GwJrnForm");
		/// <summary>
		/// Counts agent restarts within one journal run. It is reset to 0 at the start of each run
		/// and compared with GlobalConfig.getMaxRestartCount().
		/// </summary>
		private int myRestartCount = 0;
		/// <summary>
		/// The agent process most recently started by a journal run, or null. It is written on the
		/// journal worker thread and read by the Exit handler on the form's thread.
		/// </summary>
		private System.Diagnostics.Process myAgent = null;
		
		public GwJrnForm()
		{
			this.Visible = false;
			//
			// Required for Windows Form Designer support
			//
        	InitializeComponent();
			init();
		}
		public void init() {
			notifyIcon1.Visible = true;
			// The first clean is due at the coming midnight, and cleanLogTimer_Elapsed switches to
			// a daily interval afterwards. For example, at 18:00 this is 21,600,000 ms.
			cleanLogTimer.Interval = findMidnight();
			cleanLogTimer.Enabled = true;
			resetJournalTimer();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(GwJrnForm));
			this.journalTimer = new System.Timers.Timer();
			this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
			this.contextMenu1 = new System.Windows.Forms.ContextMenu();
			this.menuItem1 = new System.Windows.Forms.MenuItem(); 
			this.cleanLogTimer = new System.Timers.Timer();
			this.menuItem2 = new System.Windows.Forms.MenuItem();
			((System.ComponentModel.ISupportInitialize)(this.journalTimer)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.cleanLogTimer)).BeginInit();
			this.SuspendLayout();
			// 
			// journalTimer
			// 
			this.journalTimer.Interval = 300000;
			// A journal run watches the agent for as long as it runs, so it is not handed to the
			// form's thread, which must keep answering the tray menu.
			this.journalTimer.SynchronizingObject = null;
			this.journalTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.journalTimer_Elapsed);
			this.notifyIcon1.ContextMenu = contextMenu1;
			this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
			this.notifyIcon1.Visible = true;
			this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {this.menuItem1, this.menuItem2});
			this.menuItem1.Index = 0;
			this.menuItem1.Text = "Exit";
			this.menuItem1.Click += new System.EventHandler(this.menuItem1_Click);
			this.cleanLogTimer.Interval = 86400000;
			this.cleanLogTimer.SynchronizingObject = this;
			this.cleanLogTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.cleanLogTimer_Elapsed);
			this.menuItem2.DefaultItem = true;
			this.menuItem2.Index = 1;
			this.menuItem2.Text = "Configure";
			this.menuItem2.Click += new System.EventHandler(this.menuItem2_Click_1);
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(344, 374);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "GwJrnForm";
			this.ShowInTaskbar = false;
			this.Text = "GroupWise Journaling Console";
			this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
			this.SizeChanged += new System.EventHandler(this.Form1_Size_Changed);
			this.Closed += new System.EventHandler(this.Form1_Closed);
			this.Resize += new System.EventHandler(this.Form1_Resize);
			((System.ComponentModel.ISupportInitialize)(this.journalTimer)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.cleanLogTimer)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion

		#region Main, Misc. functions
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main() 
		{
            // Only one console may run. A second launch shows a message and brings the running
            // instance forward instead of opening another form.
            using (SingleProgramInstance spi = new SingleProgramInstance("x5k6yz"))
            {
                if (spi.IsSingleInstance)
                    Application.Run(new GwJrnForm());
                else
                {
                    MessageBox.Show("GroupWise Journal Agent is already running!");
                    spi.RaiseOtherProcess();
                    
                }
             }
          
		}

		#region Journal time-event handler
		private void journalTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e) 
		{
            /*This will stop the timer 5 minute timer from clicking if it is already attempting to archive*/
            journalTimer.Enabled = false;
			// An Elapsed that overlaps a run in progress returns here without re-enabling the
			// timer; the run in progress re-enables it when it finishes.
			if (isRunning == false) {
				isRunning = !isRunning;
			} else {
				return;
			}

			logger.info("Total Memory (Before Journaling): " + GC.GetTotalMemory(false));
 
			// Idle time is counted in DateTime ticks of 100 ns, so 18,000,000,000 ticks is 1,800
			// s. A configured value below 10,000,000 ticks (1 s) falls back to this default, and a
			// value that fails to parse leaves it unchanged.
			long lMaxAgentIdleTime = 18000000000; //30 mins
			try {
				lMaxAgentIdleTime = long.Parse(GlobalConfig.getMaxAgentIdleTime());
				if (lMaxAgentIdleTime < 10000000) {
					lMaxAgentIdleTime = 18000000000;
				}
			} catch (Exception) {
				logger.error("Invalid maxAgentIdleTime: " + GlobalConfig.getMaxAgentIdleTime());
			}

			myRestartCount = 0;
			int lRestart = 1;
			// Loops while the agent asks for a restart by exiting with code 1, or is treated as
			// doing so, up to the restart limit; any other exit code ends the run. For example,
			// with a limit of 3 and an agent that always exits with 1, the agent is started three
			// times.
			while (lRestart == 1 && myRestartCount < GlobalConfig.getMaxRestartCount()) {
				System.Diagnostics.Process lLastAgent = myAgent;
				myAgent = System.Diagnostics.Process.Start(GlobalConfig.getAgentProg());
				// Disposes the agent from the previous pass once myAgent refers to the new one.
				if (lLastAgent != null) lLastAgent.Dispose();
				try {
					long lLastUpdateTime = DateTime.Now.Ticks;
					long lLastLogWriteTime = (File.Exists(GlobalConfig.getLogFile()) ? 
						File.GetLastWriteTime(GlobalConfig.getLogFile()).Ticks : DateTime.Now.Ticks);
					// Polls every 5 s, and the agent counts as active while the log file's last
					// write time keeps changing. If the log file does not exist, no idle check is
					// made and the agent is left to run.
					while (myAgent != null && !myAgent.HasExited) {
						System.Threading.Thread.Sleep(5000);
						if (File.Exists(GlobalConfig.getLogFile())) {
							if (lLastLogWriteTime != File.GetLastWriteTime(GlobalConfig.getLogFile()).Ticks) {
								lLastLogWriteTime = File.GetLastWriteTime(GlobalConfig.getLogFile()).Ticks;
								lLastUpdateTime = DateTime.Now.Ticks;
							} else {
								long lTimePassed = DateTime.Now.Ticks - lLastUpdateTime;
								// With the 30-minute default, an agent whose log has not changed
								// for more than 1,800 s is killed, along with every process that
								// shares the agent program's name.
								if (lTimePassed > lMaxAgentIdleTime) {
									logger.info("Journal agent has been idle for " 
										+ (lMaxAgentIdleTime/10000000) + " seconds, destroying it...");

									lRestart = 1;
									myAgent.Kill();
									killProcess(GlobalConfig.getAgentProg());
									// Dropped like a failed agent, so that the killed agent's exit
									// code does not replace the restart.
									myAgent.Dispose();
									myAgent = null;
									break;
								}
							}
						}
					} 
				} catch (Exception ex) {
					logger.error("Error getting exit code", ex);
					myAgent = null;
				}
				// A null agent counts as a restart request. This covers an agent killed for
				// idleness, an exception while watching it, and a start that returned no process.
				if (myAgent == null) {
					lRestart = 1;
				} else {
					try {
						lRestart = myAgent.ExitCode;
					} catch (Exception ex) {
						logger.error("Error getting exit code", ex);
						lRestart = 1;
					}
				}
				if (lRestart == 1) {
					myRestartCount ++;
					logger.info("Restarting journal agent (" + myRestartCount + ") in 30 seconds...");
					// The 30 s pause also follows the last allowed restart, before the run ends.
					System.Threading.Thread.Sleep(30000);
				}
			}

			//// RESET JOURNAL TIMER
			logger.info("Total Memory (After Journaling): " + GC.GetTotalMemory(false));
			// Re-arming from config after the run means a schedule yields the next occurrence of
			// its time of day, counted from when the run ended.
			resetJournalTimer();
			GC.Collect();
			logger.info("Total Memory (After GC): " + GC.GetTotalMemory(false));
			// Clears the guard before the timer is enabled, so the next Elapsed can start a run.
			isRunning = !isRunning;
		    journalTimer.Enabled=true;
			
		}
		#endregion

		#region Journal setTimer() and related functions
		private void resetJournalTimer() 
		{
			// When the timing method matches neither schedule nor interval, the journal timer
			// keeps its current interval and state.
			if (GlobalConfig.useJournalSchedule(GlobalConfig.getTimingMethodValue())) 
			{
				setJournalTimerFromSchedule(GlobalConfig.getJournalScheduleValue());
			}
			else if (GlobalConfig.useJournalInterval(GlobalConfig.getTimingMethodValue())) 
			{
				setJournalTimerFromInterval(GlobalConfig.getJournalIntervalValue());
			}
		}

		// time = "hh:mm:ss" (e.g. "23:59:59")
		private void setJournalTimerFromSchedule(string pTime) 
		{
            // HH is the 24-hour form, so "23:59:59" parses, and only the time of day is used.
            DateTime journal_time = DateTime.ParseExact(pTime, "HH:mm:ss", null);
			setInterval(findTimeDiffFromNow(journal_time.TimeOfDay.TotalSeconds));
		}

		/// <summary>
		/// Configuring the timer interval
		/// </summary>
		/// <param name="pTime">(in milliseconds)</param>
		private void setInterval(double pTime) 
		{
			// Disabling before setting the interval makes the countdown start from this call.
			journalTimer.Enabled = false;
			journalTimer.Interval = pTime;
			journalTimer.Enabled = true;
			
		}
		#endregion

		private void Form1_Resize(object sender, System.EventArgs e) 
		{
			// Minimizing hides the window entirely, leaving only the tray icon.
			if(FormWindowState.Minimized == this.WindowState) 
			{
				Hide();
				this.ShowInTaskbar = false;
			}
		}

		private void notifyIcon1_DoubleClick(object sender, System.EventArgs e) 
		{
           
		}
		#endregion

		private void Form1_Size_Changed(object sender, System.EventArgs e)
		{
		}

		private void Form1_Closed(object sender, System.EventArgs e)
		{
			// Stops both timers so that neither fires after the form has closed.
			journalTimer.Stop();
			cleanLogTimer.Stop();
		}

		private void cleanLogTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			// The timer is disabled while the cleaner runs. After the first, midnight-aligned
			// clean, the interval becomes a fixed 24 hours.
			cleanLogTimer.Enabled=false; 
			new LogCleaner();
			cleanLogTimer.Interval = daily_interval ; 
			cleanLogTimer.Enabled=true;
		}

		#region Utility Functions
		/// <summary>
		/// Mails the configured log file as an attachment through the configured SMTP server. A
		/// missing recipient or SMTP server is logged and nothing is sent, and any file or send
		/// error is logged, not thrown.
		/// </summary>
		private static void doForwardLogFiles() {
			try {
                
				String lRcpt = GlobalConfig.getLogRcptValue();
				String lSmtp = GlobalConfig.getLogSmtpValue();
				String lFrom = GlobalConfig.getLogSenderValue();
                String lSubj = "PnC4Gw log file for " + System.DateTime.Now.ToString();
                if (lRcpt == null || lRcpt.Length == 0) {
					logger.error("No recipient specified for log files");
					return;
				}  
				if (lSmtp == null || lSmtp.Length == 0) {
					logger.error("No outgoing SMTP server specified for log files");
					return;
				}
				MailMessage m = new MailMessage(lFrom, lRcpt, lSubj, "");
				Attachment lAttachment = new Attachment(GlobalConfig.getLogFile());
				m.Attachments.Add(lAttachment);
				SmtpClient smtp = new SmtpClient(lSmtp);
				smtp.Send(m);
			} catch (Exception e) {
				logger.error("An unexpected error occurred", e);
			}
		}


		/// <summary>
		/// Configuring the timer interval according to the config file
		/// </summary>
		/// <param name="interval">(in seconds)</param>
		public void setJournalTimerFromInterval(string interval)  
		{
			try
			{
				// Converts seconds to milliseconds, so "300" gives 300000 ms. A value that fails
				// to parse is logged, and the timer keeps its previous interval.
				this.setInterval((double.Parse(interval)) * 1000);
			}
			catch
			{
				logger.error("Invalid journaling interval: " + interval);
			}
		}

		/// <summary>
		/// Returns the milliseconds from now until the given number of seconds past midnight,
		/// rolling over to tomorrow once that time has passed. For example, a target of 7200
		/// (02:00) at 82800 (23:00) gives (86400 + 7200 - 82800) * 1000 = 10,800,000 ms.
		/// </summary>
		private double findTimeDiffFromNow(double pTime) 
		{
			double now_time = System.DateTime.Now.TimeOfDay.TotalSeconds;
			if (now_time > pTime) 
			{
				// the given time is in the next day
				return (86400 + pTime - now_time) * 1000;
			} 
			else 
			{
				return (pTime - now_time) * 1000;
			}
		}

		private double findMidnight() 
		{
			// 86400 s is the end of today and is never before now, so this gives the time until
			// the coming midnight.
			return findTimeDiffFromNow(86400);
		}
		#endregion

		#region Minimize/Show Form
		protected void Hide_Click(Object sender, EventArgs e) 
		{
			Hide();
		}
		protected void Show_Click(Object sender, EventArgs e) 
		{
			Show();
		}
		#endregion

		#region Static Functions
		/// <summary>
		/// Kills every running process with that name, not only the ones started here.
		/// </summary>
		public static void killProcess(String pProcessName) {
			// Processes are named without folder or extension, e.g. "GwJrnAgent" for GwJrnAgent.exe.
			Process[] lProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(pProcessName));
			for (int i = 0; i < lProcesses.Length; i ++) {
				lProcesses[i].Kill();
			}
		}
		#endregion

		private void menuItem1_Click(object sender, System.EventArgs e)
		{
			journalTimer.Enabled=false;
			cleanLogTimer.Enabled=false;
			// The agent is only killed while a journal run holds it. killProcess then also ends
			// any other process with the agent's name.
			if (isRunning && myAgent != null && !myAgent.HasExited) {
				myAgent.Kill();
				killProcess(GlobalConfig.getAgentProg());
			}
			// The tray icon goes with the console, and is not left to a finalizer after the
			// display connection has closed.
			notifyIcon1.Visible = false;
			// Reads the executable's name before exiting, for the final killProcess.
			FileInfo lFI = new FileInfo(Application.ExecutablePath);

			Application.ExitThread();
			Application.Exit();
			// Kills every process with this executable's name, this console included.
			killProcess(lFI.Name);
		}

		private void menuItem2_Click_1(object sender, System.EventArgs e)
		{
			// The path is relative, so the configuration program is looked for in the current
			// working directory.
			if (File.Exists("PnC4GwConfig.exe")) {
				Process.Start("PnC4GwConfig.exe");
			} else {
				MessageBox.Show("Cannot find configuration program.\nPlease reinstall the package.");
			}
		}
	}
	

	
}
