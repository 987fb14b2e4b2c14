/*
 * Tests LogCleaner.exe end to end, plus UserListLoader directly in this process. The first test
 * checks one full pass: the old log is mailed as an attachment through the log SMTP settings, the
 * log is deleted, and the user list is rebuilt from the domain's post office folders. The other
 * tests change the domain on disk or in the settings between loader calls. They check the return
 * codes, the stored journal times and the counts written to the log.
 */
using System;
using System.IO;
using System.Linq;
using EvraRex;
using MimeKit;
using Xunit;

namespace Tests
{
	public class LogCleanerTests
	{
		[Fact]
		public void OnePassMailsTheLogDeletesItAndLoadsTheDomainsUsers()
		{
			// The log forwarding settings send the mailed log to the sink on localhost.
			using (Workspace space = new Workspace("ForwardLog=true", "LogRcpt=admin@example.com", "LogSmtp=localhost", "LogSender=gwjournal@example.com"))
			using (SmtpSink sink = new SmtpSink())
			{
				space.MakeDomain("jsmith", "mbrown");
				File.WriteAllText(space.Domain + "/PO1/jsmith/name.txt", "John Smith\n");
				File.WriteAllText(space.Dir + "GwJrn.log", "yesterday's entry\n");

				// LogCleaner is expected to exit with 0.
				Assert.Equal(0, space.Run("LogCleaner.exe"));

				Assert.Single(sink.Mails);
				Assert.StartsWith("PnC4Gw log file for ", sink.Mails[0].Subject);
				MimePart log = sink.Mails[0].Attachments.OfType<MimePart>().Single();
				Assert.Equal("GwJrn.log", log.FileName);
				MemoryStream content = new MemoryStream();
				log.Content.DecodeTo(content);
				Assert.Contains("yesterday's entry", System.Text.Encoding.UTF8.GetString(content.ToArray()));

				// The old entry is gone from the log after the pass, while the new entries of this
				// run are in it.
				Assert.DoesNotContain("yesterday's entry", space.Log);
				Assert.Contains("User list is updated successfully.", space.Log);
				UserList users = UserList.loadDefaultUserList();
				Assert.Equal(new[] { "jsmith", "mbrown" }, users.getUsers().Keys.Cast<string>().OrderBy(n => n));
				// The user.PO.domain form counts as internal.
				Assert.True(users.isInternalAddress("mbrown.PO1.example.com"));
			}
		}

		[Fact]
		public void UserListLoaderKeepsJournalTimesAndRemovesUsersOnlyWhenAsked()
		{
			using (Workspace space = new Workspace())
			{
				space.MakeDomain("ann", "bob");
				Assert.Equal(UserListLoader.RET_CODE_UPDATED, UserListLoader.updateUserList());
				// A second run over an unchanged domain reports no changes.
				Assert.Equal(UserListLoader.RET_CODE_NO_CHANGES, UserListLoader.updateUserList());

				DateTime journaled = new DateTime(2026, 12, 1, 8, 0, 0);
				UserList stored = UserList.loadDefaultUserList();
				// The journal time is stored before the domain changes; the loader must keep it
				// when it rebuilds the list.
				stored.getUser("ann").setLastJournalTime(journaled);
				stored.serialize();
				Directory.Delete(space.Domain + "/PO1/bob");
				Directory.CreateDirectory(space.Domain + "/PO1/cat");

				// The removed user's folder is gone, but the user stays because AutoRemoveUser is
				// off by default; the new folder is added.
				Assert.Equal(UserListLoader.RET_CODE_UPDATED, UserListLoader.updateUserList());
				UserList kept = UserList.loadDefaultUserList();
				Assert.True(kept.contains("bob"));
				Assert.True(kept.contains("cat"));
				Assert.Equal(journaled, kept.getUser("ann").getLastJournalTime());
				Assert.Contains("Added 1 users:", space.Log);

				space.Set("AutoRemoveUser", "true");
				// Once AutoRemoveUser is on, the missing user is removed and the other user's
				// stored journal time is kept.
				Assert.Equal(UserListLoader.RET_CODE_UPDATED, UserListLoader.updateUserList());
				UserList pruned = UserList.loadDefaultUserList();
				Assert.False(pruned.contains("bob"));
				Assert.Equal(journaled, pruned.getUser("ann").getLastJournalTime());
				Assert.Contains("Removed 1 users:", space.Log);
			}
		}

		[Fact]
		public void UserListLoaderTellsWhatIsWrongWithTheDomainPath()
		{
			// An empty domain path is the first failure. A path that does not exist is the second.
			// An existing folder with no domain database gives the third.
			using (Workspace space = new Workspace("DomainPath="))
			{
				Assert.Equal(UserListLoader.RET_CODE_DOMAIN_PATH_NOT_DEFINED, UserListLoader.updateUserList());
				space.Set("DomainPath", space.Dir + "nowhere");
				Assert.Equal(UserListLoader.RET_CODE_DOMAIN_PATH_NOT_EXIST, UserListLoader.updateUserList());
				space.Set("DomainPath", space.Dir);
				Assert.Equal(UserListLoader.RET_CODE_DOMAIN_PATH_NO_ACCESS, UserListLoader.updateUserList());
				// None of these failed updates writes a user list file.
				Assert.False(File.Exists(GlobalConfig.getUserListFile()));
			}
		}
	}
}
