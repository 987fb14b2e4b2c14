/*
 * Reads journaling settings from GwJrn.ini in the application's base directory, section
 * GroupWiseJournaling, building a new IniFile reader on every getter call rather than caching
 * values. String getters return the stored text as is. Boolean getters accept only "true", in any
 * letter case, and the restart-count getter falls back to 0. The timing-method helpers classify a
 * string the caller passes in, such as the TimingMethod value.
 */
using System;

namespace EvraRex
{
	/// <summary>
	/// Reads the settings file GwJrn.ini beside the programs, section [GroupWiseJournaling], on
	/// every call. Each getter reads the key named as the getter less "get"/"is" and "Value".
	/// </summary>
	public class GlobalConfig
	{
		private const string SECTION = "GroupWiseJournaling";

		private static string read(string pKey)
		{
			// The path is based on the application's base directory, not the current working
			// directory, so the file is found however the program is started.
			return new IniFile(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GwJrn.ini")).IniReadValue(SECTION, pKey);
		}

		private static bool isTrue(string pKey)
		{
			// The match ignores case: "TRUE" gives true, while "yes" or "1" give false.
			return read(pKey).Equals("true", StringComparison.OrdinalIgnoreCase);
		}

		public static string getDomainPathValue() { return read("DomainPath"); }
		public static string getJournalAddressValue() { return read("JournalAddress"); }
		public static string getJrnFromAddress() { return read("JrnFromAddress"); }
		public static string getSmtpHostValue() { return read("SmtpHost"); }
		public static string getTimingMethodValue() { return read("TimingMethod"); }
		public static string getJournalScheduleValue() { return read("JournalSchedule"); }
		public static string getJournalIntervalValue() { return read("JournalInterval"); }
		public static string getLogFile() { return read("LogFile"); }
		public static string getLogRcptValue() { return read("LogRcpt"); }
		public static string getLogSmtpValue() { return read("LogSmtp"); }
		public static string getLogSenderValue() { return read("LogSender"); }
		public static string getMailPath() { return read("MailPath"); }
		public static string getUnsentQueuePath() { return read("UnsentQueuePath"); }
		public static string getAttachmentPath() { return read("AttachmentPath"); }
		public static string getUserListFile() { return read("UserListFile"); }
		public static string getJournaledMailListFile() { return read("JournaledMailListFile"); }
		public static string getCorruptedMailListFile() { return read("CorruptedMailListFile"); }
		public static string getTrashUserListFile() { return read("TrashUserListFile"); }
		public static string getAgentProg() { return read("AgentProg"); }
		public static string getTrustedAppIniFile() { return read("TrustedAppIniFile"); }

		/// <summary>In ticks; the console parses it.</summary>
		public static string getMaxAgentIdleTime() { return read("MaxAgentIdleTime"); }

		/// <summary>
		/// A value that does not parse as an int, such as "three" or an empty value, gives 0. " 12
		/// " gives 12 because int.TryParse allows surrounding whitespace.
		/// </summary>
		public static int getMaxRestartCount()
		{
			int count;
			return int.TryParse(read("MaxRestartCount"), out count) ? count : 0;
		}

		public static bool isForwardLog() { return isTrue("ForwardLog"); }
		public static bool isAutoRemoveUser() { return isTrue("AutoRemoveUser"); }
		public static bool isIngestionMode() { return isTrue("IngestionMode"); }
		public static bool isJournalOpenedOnly() { return isTrue("JournalOpenedOnly"); }
		public static bool isJournalInternalOnly() { return isTrue("JournalInternalOnly"); }
		public static bool isJournalingDraft() { return isTrue("JournalingDraft"); }
		public static bool isJournalingPersonal() { return isTrue("JournalingPersonal"); }
		public static bool isUpdateRetentionDate() { return isTrue("UpdateRetentionDate"); }

		public static bool useJournalSchedule(string pTimingMethod)
		{
			// The literal comes first so that a null timing method gives false instead of
			// throwing. "Schedule" matches; "sched" does not.
			return "schedule".Equals(pTimingMethod, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// This works like useJournalSchedule. A value that is neither "schedule" nor "interval"
		/// makes both helpers return false, so neither timing method is chosen.
		/// </summary>
		public static bool useJournalInterval(string pTimingMethod)
		{
			return "interval".Equals(pTimingMethod, StringComparison.OrdinalIgnoreCase);
		}
	}
}
