using System;
using System.IO;

namespace EvraRex
{
	/// <summary>
	/// Appends "yyyy-MM-dd HH:mm:ss LEVEL [name] message" lines to the configured log file. The
	/// console and the agent write the same file, so it is opened shared; a failed write is
	/// ignored, and nothing is written when no log file is configured.
	/// </summary>
	public class Logger
	{
		private string myName;

		public Logger(string pName)
		{
			myName = pName;
		}

		public void info(string pMsg) { write("INFO", pMsg, null); }
		public void info(string pMsg, Exception e) { write("INFO", pMsg, e); }
		public void warn(string pMsg) { write("WARN", pMsg, null); }
		public void warn(string pMsg, Exception e) { write("WARN", pMsg, e); }
		public void error(string pMsg) { write("ERROR", pMsg, null); }
		public void error(string pMsg, Exception e) { write("ERROR", pMsg, e); }
		public void error(Exception e) { write("ERROR", "", e); }

		private void write(string pLevel, string pMsg, Exception e)
		{
			try
			{
				string file = GlobalConfig.getLogFile();
				if (file.Length == 0)
					return;

				string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + pLevel + " [" + myName + "] " + pMsg
					+ (e != null ? " " + e : "") + Environment.NewLine;
				using (FileStream stream = new FileStream(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
				using (StreamWriter writer = new StreamWriter(stream))
				{
					writer.Write(line);
				}
			}
			catch
			{
				// logging never stops the caller
			}
		}

		/// <summary>
		/// Deletes the log file.
		/// </summary>
		public static void cleanLogFiles()
		{
			try
			{
				string file = GlobalConfig.getLogFile();
				if (file.Length > 0)
					File.Delete(file);
			}
			catch
			{
				// a log in use stays
			}
		}
	}
}
