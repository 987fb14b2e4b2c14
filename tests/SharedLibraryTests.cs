/*
 * Tests the shared library in this process: GlobalConfig reading the settings that Workspace
 * writes, IniFile writing and reading, UserList address checks and persistence, and Mailer sending
 * through the SmtpSink or failing with a log entry.
 */
using System;
using System.IO;
using EvraRex;
using Xunit;

namespace Tests
{
	public class SharedLibraryTests
	{
		[Fact]
		public void GlobalConfigReadsTheSettingsFileThroughIniFile()
		{
			// The test expects "TRUE" to read as true, while "yes" reads as false. The non-numeric
			// restart count "three" reads as 0, and "Schedule" selects the schedule timing method.
			using (new Workspace("ForwardLog=TRUE", "IngestionMode=yes", "MaxRestartCount=three", "TimingMethod=Schedule"))
			{
				Assert.Equal("journal@example.com", GlobalConfig.getJournalAddressValue());
				// A key missing from the settings file reads as an empty string.
				Assert.Equal("", GlobalConfig.getLogRcptValue());
				Assert.True(GlobalConfig.isForwardLog());
				Assert.False(GlobalConfig.isIngestionMode());
				Assert.False(GlobalConfig.isAutoRemoveUser());
				Assert.Equal(0, GlobalConfig.getMaxRestartCount());
				Assert.True(GlobalConfig.useJournalSchedule(GlobalConfig.getTimingMethodValue()));
				Assert.False(GlobalConfig.useJournalInterval(GlobalConfig.getTimingMethodValue()));
			}
			using (new Workspace())
				Assert.Equal(3, GlobalConfig.getMaxRestartCount());
		}

		[Fact]
		public void IniFileWritesKeysThatAReadReturns()
		{
			string path = Path.GetTempFileName();
			// The temp file is deleted so that IniFile starts from a missing file.
			File.Delete(path);
			IniFile ini = new IniFile(path);
			ini.IniWriteValue("First", "Name", "one");
			ini.IniWriteValue("Second", "Name", "two");
			// Sections and keys match without regard to case, so this write replaces "one".
			ini.IniWriteValue("first", "NAME", "uno");
			ini.IniWriteValue("First", "Other", "more");

			Assert.Equal("uno", ini.IniReadValue("FIRST", "name"));
			Assert.Equal("more", ini.IniReadValue("First", "Other"));
			Assert.Equal("two", ini.IniReadValue("Second", "Name"));
			// A missing key in an existing section and a missing file both read as an empty
			// string.
			Assert.Equal("", ini.IniReadValue("Second", "Other"));
			Assert.Equal("", new IniFile(path + ".missing").IniReadValue("First", "Name"));
			File.Delete(path);
		}

		private static UserList makeUserList()
		{
			UserList list = new UserList();
			// One domain, one post office PO1 and one user.
			list.setDomain("example.com");
			list.addPostOffice("PO1");
			list.addUser("jsmith", new User("jsmith", "John Smith", new DateTime(1970, 1, 1)));
			return list;
		}

		[Fact]
		public void UserListTellsInternalAddressesAndConvertsThem()
		{
			UserList list = makeUserList();
			// The short name, the name with PO, the name with PO and domain, the name with domain,
			// and the SMTP form all count as internal, whatever their case.
			foreach (string address in new string[] { "jsmith", "JSmith.po1", "jsmith.PO1.example.com", "jsmith.example.com", "jsmith@EXAMPLE.com" })
				Assert.True(list.isInternalAddress(address), address);
			// Empty, null, unknown users, another post office and another domain are all rejected.
			foreach (string address in new string[] { "", null, "jsmith@other.org", "ann", "ann@example.com", "jsmith.PO2", "jsmith.PO1.other.org" })
				Assert.False(list.isInternalAddress(address), address);
			// The PO form is converted to the lowercase SMTP address.
			Assert.Equal("jsmith@example.com", list.convertToSmtpEmail("JSMITH.PO1"));
		}

		[Fact]
		public void UserListSurvivesSerializeAndLoad()
		{
			using (new Workspace())
			{
				// Before anything is serialized there is no file, so loading gives null. A file
				// that is not a user list also gives null.
				Assert.Null(UserList.loadDefaultUserList());
				UserList list = makeUserList();
				list.getUser("jsmith").setLastJournalTime(new DateTime(2026, 5, 4, 3, 2, 1));
				list.serialize();

				UserList loaded = UserList.loadDefaultUserList();
				Assert.Equal(new DateTime(2026, 5, 4, 3, 2, 1), loaded.getUser("jsmith").getLastJournalTime());
				Assert.True(loaded.isInternalAddress("jsmith.PO1"));

				File.WriteAllText(GlobalConfig.getUserListFile(), "not a user list");
				Assert.Null(UserList.loadDefaultUserList());
			}
		}

		[Fact]
		public void MailerSendsAMessageBuiltLikeTheTestMail()
		{
			using (new Workspace())
			using (SmtpSink sink = new SmtpSink())
			{
				CDO.Message msg = new CDO.Message();
				msg.Subject = "Test";
				// The lines starting with a dot must survive SMTP dot-stuffing, and that includes
				// the final lone dot.
				msg.TextBody = "Test\n.hidden dot\n.";

				Assert.True(new Mailer().sendmail("gwjournal@example.com", "journal@example.com", msg));
				Assert.Single(sink.Mails);
				Assert.Equal("MAIL FROM:<gwjournal@example.com>\nRCPT TO:<journal@example.com>\n", sink.Envelopes[0]);
				Assert.Equal("Test", sink.Mails[0].Subject);
				Assert.Equal("Test\n.hidden dot\n.", sink.Mails[0].TextBody.Replace("\r\n", "\n").TrimEnd());
			}
		}

		[Fact]
		public void MailerGivesFalseAndLogsWhenNothingListens()
		{
			using (Workspace space = new Workspace())
			{
				CDO.Message msg = new CDO.Message();
				msg.Subject = "Test";
				Assert.False(new Mailer().sendmail("gwjournal@example.com", "journal@example.com", msg));
				// A failed send returns false and logs both the recipient and the host.
				Assert.Contains("ERROR [Mailer] Cannot send mail to journal@example.com via localhost", space.Log);
			}
		}
	}
}
