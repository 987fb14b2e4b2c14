using System;
using System.Collections;
using System.IO;
using System.Linq;
using EvraRex;
using GroupwareTypeLibrary;
using MimeKit;
using Xunit;

namespace Tests
{
	public class AgentTests
	{
		/// <summary>
		/// The X-GW-Box line sets which box the item sits in, and requireJournaling judges by it.
		/// The multipart boundary "b" is the one REPORT_BODY uses.
		/// </summary>
		private const string REPORT = "X-GW-Box: Outgoing\nFrom: Ann Archer <ann>\nTo: Bob Baker <bob>\nCc: Cat Cole <cat>\n"
			+ "Subject: Report\nDate: Mon, 07 Dec 2026 09:15:00 +0000\nMessage-ID: <report.1@example.com>\nMIME-Version: 1.0\n"
			+ "Content-Type: multipart/mixed; boundary=\"b\"";
		/// <summary>
		/// One plain text part and one attachment; the first test expects both to reach the journal
		/// mail.
		/// </summary>
		private const string REPORT_BODY = "--b\nContent-Type: text/plain\n\nFigures attached.\n--b\n"
			+ "Content-Type: text/plain\nContent-Disposition: attachment; filename=\"figures.txt\"\n\nQ4: 120\n--b--";

		private static Workspace makeMailboxes(params string[] pSettings)
		{
			// The user list is refreshed after the domain folders exist, so that the three short
			// names count as internal when the agent later reads the list.
			Workspace space = new Workspace(pSettings);
			space.MakeDomain("ann", "bob", "cat");
			UserListLoader.updateUserList();
			// Both copies carry the same Message-ID. They get different ages, 30 and 20 minutes,
			// and the agent is expected to journal them as one mail.
			space.AddItem("ann", "report", REPORT, REPORT_BODY, 30);
			space.AddItem("bob", "report", REPORT.Replace("Outgoing", "Incoming"), REPORT_BODY, 20);
			return space;
		}

		[Fact]
		public void AgentJournalsEachMessageOnceWithItsOriginalAddressing()
		{
			using (Workspace space = makeMailboxes())
			using (SmtpSink sink = new SmtpSink())
			{
				// Every run of the agent in these tests is expected to end with exit code 2.
				Assert.Equal(2, space.Run("GwJrnAgent.exe"));

				// Single fails if the two mailbox copies produced two journal mails.
				MimeMessage mail = sink.Mails.Single();
				Assert.Equal("MAIL FROM:<gwjournal@example.com>\nRCPT TO:<journal@example.com>\n", sink.Envelopes[0]);
				Assert.Equal("journal@example.com", mail.To.ToString());
				// The envelope goes only to the journal address, so the original From, To and Cc
				// travel in X-Gwa headers. The short names are expanded with the domain into full
				// addresses.
				Assert.Equal("\"Ann Archer\" <ann@example.com>", mail.Headers["X-Gwa-From"]);
				Assert.Equal("Bob Baker <bob@example.com>", mail.Headers["X-Gwa-To"]);
				Assert.Equal("Cat Cole <cat@example.com>", mail.Headers["X-Gwa-CC"]);
				Assert.Equal("report.1@example.com", mail.Headers["X-Gwa-Message-ID"]);
				Assert.NotNull(mail.Headers["X-Gwa-Date"]);
				Assert.Equal("Report", mail.Subject);
				Assert.Equal("Figures attached.", mail.TextBody.Trim());
				Assert.Equal("figures.txt", mail.Attachments.OfType<MimePart>().Single().FileName);
				// A successful send leaves no cached file in the mail folder.
				Assert.Empty(Directory.GetFiles(space.Dir + "mail"));

				// A second run finds the same Message-ID already recorded as journaled and sends
				// nothing new.
				Assert.Equal(2, space.Run("GwJrnAgent.exe"));
				Assert.Single(sink.Mails);

				// A fresh item with no Date header; it must still be journaled on the next run.
				space.AddItem("cat", "later", "X-GW-Box: Incoming\nFrom: Ann Archer <ann>\nTo: Cat Cole <cat>\nSubject: Later\nMessage-ID: <later.1@example.com>", "Hello", 0);
				Assert.Equal(2, space.Run("GwJrnAgent.exe"));
				Assert.Equal("Later", sink.Mails.Last().Subject);
				Assert.Equal(2, sink.Mails.Count);
			}
		}

		[Fact]
		public void QueuedMailsAreSentOnceAServerListens()
		{
			using (Workspace space = makeMailboxes())
			{
				// No SmtpSink is listening yet, so the sent mail cannot be delivered and is kept
				// as one file in the unsent folder.
				Assert.Equal(2, space.Run("GwJrnAgent.exe"));
				Assert.Single(Directory.GetFiles(space.Dir + "unsent"));

				// A second copy of the same message adds a Bcc recipient. It must be merged into
				// the queued file rather than queued again, so the unsent folder still holds one
				// file.
				space.AddItem("ann", "report-bcc", REPORT + "\nBcc: Cat Cole <cat>", REPORT_BODY, 0);
				Assert.Equal(2, space.Run("GwJrnAgent.exe"));
				Assert.Single(Directory.GetFiles(space.Dir + "unsent"));

				using (SmtpSink sink = new SmtpSink())
				{
					// The queue sender exits with 0 here, unlike the agent's 2.
					Assert.Equal(0, space.Run("SendQueuedMails.exe"));
					Assert.Equal("Report", sink.Mails.Single().Subject);
					Assert.Equal("Bob Baker <bob@example.com>", sink.Mails[0].Headers["X-Gwa-To"]);
					// The Bcc from the merged copy appears in the mail that is finally sent.
					Assert.Equal("Cat Cole <cat@example.com>", sink.Mails[0].Headers["X-Gwa-BCC"]);
				}
				Assert.Empty(Directory.GetFiles(space.Dir + "unsent"));
				Assert.Contains("Successfully sent 1 messages", space.Log);
			}
		}

		/// <summary>
		/// Loads an item through the GroupWise stand-in, as MessageRetriever does.
		/// </summary>
		private static GroupwareTypeLibrary.Message load(Workspace pSpace, string pUser, string pHeaders)
		{
			// The random item name avoids clashes. The file is deleted once loaded, so the next
			// load for the same user finds only its own new item as Item(1).
			string file = pSpace.AddItem(pUser, Guid.NewGuid().ToString("N"), pHeaders, "Body", 0);
			GWSession5Class session = new GWSession5Class();
			session.SetTrustedApplicationCredentials("GwJrn", "key");
			Environment.SetEnvironmentVariable("GROUPWISE_DOMAIN", pSpace.Domain);
			// The domain variable is set before login, in the same way Workspace.Start sets it for
			// child processes.
			Account6 account = (Account6)session.MultiLogin(pUser, null, "", LoginConstants.MULTILOGIN_FAIL_IF_SAME_AGENT, null);
			QuickMessages items = account.GetQuickMessagesCollectionExt(DateTime.MinValue, QuickMessagesCreationConstants.CREATION_TIME_AND_BEFORE, true);
			GroupwareTypeLibrary.Message msg = ((QuickMessage)items.Item(1)).Message;
			File.Delete(file);
			return msg;
		}

		private static GwMessageProcessor processor(Workspace pSpace, string pHeaders)
		{
			// Each probe item gets the same fixed Message-ID and is read with the user list that
			// makeMailboxes wrote.
			return new GwMessageProcessor(load(pSpace, "probe", pHeaders + "\nMessage-ID: <m@example.com>"), UserList.loadDefaultUserList());
		}

		[Fact]
		public void OnlyMailInAJournaledBoxIsJournaled()
		{
			using (Workspace space = makeMailboxes("JournalingDraft=true"))
			{
				// With JournalingDraft=true set, the Draft box is journaled; the Personal box is
				// not journaled unless it is enabled.
				Assert.True(processor(space, "X-GW-Box: Incoming").requireJournaling());
				Assert.True(processor(space, "X-GW-Box: Outgoing").requireJournaling());
				Assert.True(processor(space, "X-GW-Box: Draft").requireJournaling());
				Assert.False(processor(space, "X-GW-Box: Personal").requireJournaling());
				// Set rewrites the settings file between calls, and the next processors are
				// expected to read the new values.
				space.Set("JournalingDraft", "false");
				space.Set("JournalingPersonal", "true");
				Assert.False(processor(space, "X-GW-Box: Draft").requireJournaling());
				Assert.True(processor(space, "X-GW-Box: Personal").requireJournaling());
			}
		}

		[Fact]
		public void MailIsInternalWhenEveryRecipientOrABccRecipientIsInternal()
		{
			using (Workspace space = makeMailboxes())
			{
				// Mail counts as internal when every To and Cc address is internal. It also counts
				// as internal when one Bcc address, even in user.PO form, is internal. An Internet
				// class item is never internal.
				Assert.True(processor(space, "To: Bob <bob>\nCc: cat@example.com").isInternal());
				Assert.False(processor(space, "To: Bob <bob>\nCc: zed@other.org").isInternal());
				Assert.True(processor(space, "To: zed@other.org\nBcc: Bob <bob.PO1>").isInternal());
				Assert.False(processor(space, "To: zed@other.org\nBcc: yan@other.org").isInternal());
				Assert.False(processor(space, "X-GW-Class: GW.MESSAGE.MAIL.Internet\nTo: Bob <bob>").isInternal());
			}
		}

		[Fact]
		public void MergeAddsNewBccRecipientsToTheCachedMailOnce()
		{
			using (Workspace space = makeMailboxes())
			{
				UserList users = UserList.loadDefaultUserList();
				new MailCache();
				// The cached mail already has one Bcc. The copy adds a second Bcc whose quoted
				// display name contains a comma, and that must stay one address.
				string cached = new MailSerializer(users).serializeMail(processor(space, "To: Bob <bob>\nBcc: Zed <zcat@example.com>"), "m@example.com");
				GwMimeMessage copy = new GwMimeMessage(processor(space, "To: Bob <bob>\nBcc: \"Cole, Cat\" <cat>"), users, new CustomMimeHeaders());

				GwMimeMessage mail = new GwMimeMessage(cached, users);
				// The first merge adds the new Bcc and reports true; repeating it finds nothing
				// new and reports false.
				Assert.True(mail.merge(copy));
				Assert.False(mail.merge(copy));
				mail.writeToEmlFile(cached);

				MimeMessage written = MimeMessage.Load(cached);
				Assert.Equal("Zed <zcat@example.com>, \"Cole, Cat\" <cat@example.com>", written.Headers["X-Gwa-BCC"]);
				Assert.Equal(2, InternetAddressList.Parse(written.Headers["X-Gwa-BCC"]).Count);
				Assert.Equal("Bob <bob@example.com>", written.Headers["X-Gwa-To"]);
			}
		}

		[Fact]
		public void MessageRetrieverLoadsTheNextMailboxAfterCleanup()
		{
			using (Workspace space = makeMailboxes())
			{
				// An item in the user's trash subfolder is expected in the trash list, not among
				// the ordinary messages.
				space.AddItem("bob", "trash/old", "Subject: Old\nMessage-ID: <old@example.com>", "Old", 10);
				Environment.SetEnvironmentVariable("GROUPWISE_DOMAIN", space.Domain);
				MessageRetriever retriever = new MessageRetriever();
				retriever.loadMessagesFromUser("ann", DateTime.MinValue, true);
				// cleanup runs between users, so the second load does not yield the first user's
				// items.
				retriever.cleanup();
				retriever.loadMessagesFromUser("bob", DateTime.MinValue, true);
				Assert.True(retriever.hasMoreMessages());
				// MessageID here is the item's file name, not its Message-ID header.
				Assert.Equal("report", retriever.getNextMessage().MessageID);
				Assert.Single(retriever.getTrashMessages());
			}
		}

		[Fact]
		public void MailCacheNamesFilesSafelyAndPrefersTheMailFolder()
		{
			using (Workspace space = new Workspace())
			{
				// The characters <, > and @ each become an underscore, so a<b>@x.y becomes
				// a_b__x.y.eml.
				Assert.Equal("a_b__x.y.eml", MailCache.getEmlFilename("a<b>@x.y"));
				// A 150-character identifier is cut to 100 characters before ".eml" is added.
				Assert.Equal(new string('i', 100) + ".eml", MailCache.getEmlFilename(new string('i', 150)));

				MailCache cache = new MailCache();
				// With no file in either folder the result is null. A file in the mail folder wins
				// over one in the unsent folder.
				Assert.Null(cache.getCachedMailPath("m@x"));
				File.WriteAllText(MailCache.getUnsentMailFilename("m@x"), "");
				Assert.Equal(space.Dir + "unsent/m_x.eml", cache.getCachedMailPath("m@x"));
				File.WriteAllText(MailCache.getMailFilename("m@x"), "");
				Assert.Equal(space.Dir + "mail/m_x.eml", cache.getCachedMailPath("m@x"));
			}
		}

		[Fact]
		public void MailListsDropTheirOldestTenthAtTheBound()
		{
			JournaledMailList journaled = new JournaledMailList();
			CorruptedMailList corrupted = new CorruptedMailList();
			// 50000 distinct ids fill both lists to their bound. Re-adding id0 does not change the
			// count.
			for (int i = 0; i < 50000; i++)
			{
				journaled.addMsgID("id" + i, "file");
				corrupted.addMsgID("id" + i, "ann");
			}
			journaled.addMsgID("id0", "again");
			corrupted.addMsgID("id0", "again");
			Assert.True(journaled.isProcessed("id0") && corrupted.isProcessed("id0"));

			// One new id over the bound drops the oldest tenth, 5000 ids (id0 to id4999), and
			// keeps id5000 onward plus the new one.
			journaled.addMsgID("new", "file");
			corrupted.addMsgID("new", "ann");
			foreach (string id in new[] { "id0", "id4999" })
				Assert.False(journaled.isProcessed(id) || corrupted.isProcessed(id), id);
			foreach (string id in new[] { "id5000", "id49999", "new" })
				Assert.True(journaled.isProcessed(id) && corrupted.isProcessed(id), id);
		}

		[Fact]
		public void GwAddressSplitsNameAndEmail()
		{
			// Surrounding spaces are trimmed. Text whose angle brackets are in the wrong order is
			// taken as a plain address with no display name.
			GwAddress full = new GwAddress(" Cat Cole <cat@example.com> ");
			Assert.Equal("Cat Cole", full.getDisplayName());
			Assert.Equal("cat@example.com", full.getEmail());
			foreach (string line in new[] { "cat@example.com", "Cat > cat <" })
			{
				GwAddress plain = new GwAddress(line);
				Assert.Equal("", plain.getDisplayName());
				Assert.Equal(line, plain.getEmail());
			}
		}
	}
}
