/*
 * Journals GroupWise mail: Main builds the agent, runs doJournaling once and exits. The
 * constructor restores the persisted user, journaled-mail, corrupted-mail and trash-user lists.
 * doJournaling walks the users from the oldest last journal time, and processUserMailbox passes
 * each message and trash item to processMessage, which filters it and either writes a new EML file
 * or merges BCC data into one already written. doJournalingWrapup saves the lists and sends queued
 * EML files to the journal address, moving failures to the unsent queue. cleanup comes last,
 * because it drops the state the others use.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;

namespace EvraRex
{
	/// <summary>
	/// This agent for Groupwise. It retrieves messages from all
	/// user's mailbox and journal them.
	/// </summary>
	public class GwJrnAgent
	{
		private UserList						myUserList;
        private MessageRetriever                myMessageRetriever;
        private JournaledMailList               myJournaledMailList;
        /// <summary>
        /// IDs whose original message failed to load; processMessage skips them instead of throwing
        /// again.
        /// </summary>
        private CorruptedMailList				myCorruptedMailList;
        /// <summary>
        /// Login names whose trash was already read in full; it decides between a full and an
        /// incremental trash read.
        /// </summary>
        private TrashUserList					myTrashUserList;
		private MailSerializer					mySerializer;
        /// <summary>
        /// Looked up by common message ID to find an EML file already written, so that the BCC
        /// recipients of a later copy can be merged into it.
        /// </summary>
        private MailCache                       myMailCache;
        private Mailer                          myMailer;
        /// <summary>
        /// Names of the X-Gwa headers that formatInternetMail copies the original addressing into.
        /// </summary>
        private MimeHeaders                     myMimeHeaders;

        /// <summary>
        /// Both flags are reloaded from GlobalConfig at the start of every doJournaling run; these
        /// initial values only hold before that.
        /// </summary>
        private bool                            procOpenedMsgOnly = false;
        private bool                            journalInternalMailsOnly = true;

		private static Logger logger = new Logger("GwJrnAgent");
		
		/// <summary>
		/// The journaled, corrupted and trash lists each fall back to an empty list when their file
		/// is missing or unreadable.
		/// </summary>
		public GwJrnAgent() 
		{
            myUserList = UserList.loadDefaultUserList();
            myMessageRetriever = new MessageRetriever();
            myJournaledMailList = JournaledMailList.loadDefaultMailList();
            myCorruptedMailList = CorruptedMailList.loadDefaultMailList();
			myTrashUserList = TrashUserList.loadDefaultTrashUserList();
			mySerializer = new MailSerializer(myUserList);
            myMailCache = new MailCache();
            myMailer = new Mailer();
            myMimeHeaders = new CustomMimeHeaders();
		}

		/// <summary>
		/// A failed delete of the attachment directory is only logged. The retriever is cleaned up
		/// and quit before its reference is dropped. Afterwards doJournaling returns true at once,
		/// because the user list is null.
		/// </summary>
		public void cleanup()
		{
			try
			{
				if(Directory.Exists(GlobalConfig.getAttachmentPath()))
					Directory.Delete(GlobalConfig.getAttachmentPath(), true);
			}
			catch
			{
				logger.error("Cannot remove " + GlobalConfig.getAttachmentPath());
			}

			this.myUserList = null;
			this.myMailCache = null;
            if (this.myMessageRetriever != null)
            {
                this.myMessageRetriever.cleanup();
                this.myMessageRetriever.quit();
            }
            this.myMessageRetriever = null;
            this.myJournaledMailList = null;
			this.myCorruptedMailList = null;
			this.myTrashUserList = null;
			this.mySerializer = null;
            this.myMailer = null;
		}

		#region Journaling
        /// <summary>
        /// Returns false when any exception escapes, whether from sorting the users, from a mailbox
        /// or from the final wrap-up, and true otherwise; the exception is logged, not rethrown.
        /// </summary>
        public bool doJournaling()
        {
            logger.info("Begin Journaling");

            if (myUserList == null)
                return true;

            try
            {
                System.Collections.ICollection users = myUserList.getUsers().Keys;
                int totalMsgCount = 0;

                procOpenedMsgOnly = GlobalConfig.isJournalOpenedOnly();
                journalInternalMailsOnly = GlobalConfig.isJournalInternalOnly();

                // In ingestion mode the wrap-up runs after every user as well as once at the end,
                // so mail goes out user by user.
                bool isIngestionMode = GlobalConfig.isIngestionMode();

                //Sort the user list based on last journal time
                SortedList existingUserList = new SortedList(users.Count);
                // Tick counts with the same number of digits compare as strings in time order, so
                // the users journaled longest ago come first. Appending the login name separates
                // users that share a time; SortedList.Add throws on a duplicate key, which would
                // end the run through the outer catch.
                foreach (string username in users)
                {
                    User gwUser = myUserList.getUser(username);
                    if (gwUser == null)
                        logger.error("Cannot find user " + username + " in user list");
                    else existingUserList.Add(gwUser.getLastJournalTime().Ticks.ToString() + gwUser.getLoginName(), gwUser);
                }

                // A mailbox failure is logged and rethrown, which ends the loop, leaves later
                // users unprocessed and makes doJournaling return false.
                foreach (User gwUser in existingUserList.Values)
                {
                    try
                    {
                        logger.info("About to process " + gwUser.getLoginName() + "'s mailbox");
                        totalMsgCount += processUserMailbox(gwUser);

                        // Saving after each user keeps the advanced last journal times even if a
                        // later user fails.
                        myUserList.serialize();

                        logger.info("Finished processing " + gwUser.getLoginName() + "'s mailbox");

                        if (isIngestionMode)
                        {
                            doJournalingWrapup();
                        }

                        System.Threading.Thread.Sleep(500);
                        System.GC.Collect();
                    }
                    catch (Exception e)
                    {
                        logger.error("Error while processing " + gwUser.getLoginName() + "'s mailbox");
                        throw e;
                    }
                }

                logger.info("Retrieved " + totalMsgCount + " unique messages");
                Console.Out.WriteLine("Retrieved " + totalMsgCount + " unique messages");

                // Runs even after the ingestion-mode wrap-ups, so anything still queued is sent.
                doJournalingWrapup();

                return true;
            }
            catch (AccessViolationException e)
            {
                logger.error(e);
                return false;
            }
            catch (NullReferenceException e)
            {
                logger.error(e);
                return false;
            }
            catch (Exception e)
            {
                logger.error(e);
                return false;
            }
        }
		#endregion


        /// <summary>
        /// Saves the user and journaled-mail lists before sending, so they are on disk even if
        /// sending throws; the corrupted and trash lists are saved where they change.
        /// </summary>
        public void doJournalingWrapup()
        {
            myUserList.serialize();
            myJournaledMailList.serialize();
            int msgCount = sendJournaledMails();
            logger.info("Successfully sent " + msgCount + " messages");
        }

        #region Mail Handling
        /// <summary>
        /// Send the generated journaled mails
        /// </summary>
        /// <returns>number of messages sent</returns>
        private int sendJournaledMails()
        {
            int count = 0;

            // The CDO drop directory lists the message files in a folder as message objects.
            CDO.DropDirectory myDropDir = new CDO.DropDirectoryClass();

            if (System.IO.Directory.Exists(GlobalConfig.getUnsentQueuePath()))
            {
                //Read the mail from the folder
                CDO.IMessages myMessages = myDropDir.GetMessages(GlobalConfig.getUnsentQueuePath());
                foreach (CDO.IMessage msg in myMessages)
                {
                    // The file name is needed to delete the file after sending or to move it on
                    // failure.
                    string filepath = myMessages.get_FileName(msg);
                    if (journalMail(msg, filepath))
                        count++;
                }
            }

            if (System.IO.Directory.Exists(GlobalConfig.getMailPath()))
            {
                //Read the mail from the folder
                CDO.IMessages myMessages = myDropDir.GetMessages(GlobalConfig.getMailPath());
                foreach (CDO.IMessage msg in myMessages)
                {
                    String filepath = myMessages.get_FileName(msg);
                    if (journalMail(msg, filepath))
                    {
                        count++;
                    }
                    else
                    {
                        moveMailToUnsentQueue(filepath);
                    }
                }
            }
            
            return count;
        }
        #endregion

        /// <summary>
        /// The target path joins the queue path and the file name directly, so the configured path
        /// needs a trailing separator: "C:\q\" and "a.eml" give "C:\q\a.eml". When that name
        /// already exists, the file stays where it is and only a message is logged, so it is tried
        /// again from the mail directory next time.
        /// </summary>
        private void moveMailToUnsentQueue(string pFile)
        {
            if (!System.IO.Directory.Exists(GlobalConfig.getUnsentQueuePath()))
            {
                System.IO.Directory.CreateDirectory(GlobalConfig.getUnsentQueuePath());
            }

            System.IO.FileInfo fileInfo = new System.IO.FileInfo(pFile);
            //If the target already exists, we have to delete it first.
            if (System.IO.File.Exists(GlobalConfig.getUnsentQueuePath() + fileInfo.Name))
            {
                logger.info("Cannot move file from " + pFile + " to " + GlobalConfig.getUnsentQueuePath() + fileInfo.Name + " (already exist)");
            }
            else
            {
                System.IO.File.Move(pFile, GlobalConfig.getUnsentQueuePath() + fileInfo.Name);
                logger.info("Moved file from " + pFile + " to " + GlobalConfig.getUnsentQueuePath() + fileInfo.Name);
            }
        }

        /// <summary>
        /// Copies the original Sender, From, To, CC, BCC, Date and Message-ID into the custom X-Gwa
        /// headers. From becomes the journal sender and To the journal address, and CC and BCC are
        /// emptied, so only the journal address receives the message. Each value is copied into its
        /// header before the original is replaced, and Fields.Update commits the header writes.
        /// </summary>
        private CDO.IMessage formatInternetMail(CDO.IMessage pMsg)
        {
            string mySender = pMsg.Sender;
            if (mySender != null && mySender.Length > 0)
            {
                // Sender is moved before the check below, so it is moved even for a message that
                // is then returned unchanged.
                pMsg.Fields[myMimeHeaders.getSender()].Value = mySender;
                pMsg.Sender = "";
                pMsg.Fields.Update();
            }

            string myFrom = pMsg.From;
            string myTo = pMsg.To;
            // A From or To that already carries the journal addresses marks a message as
            // rewritten, and its other headers are left alone.
            if (myFrom.Contains(GlobalConfig.getJrnFromAddress())
                || myTo.Contains(GlobalConfig.getJournalAddressValue()))
            {
                return pMsg;
            }

            if (myFrom != null && myFrom.Length > 0)
            {
                pMsg.Fields[myMimeHeaders.getFrom()].Value = pMsg.From;
                pMsg.From = GlobalConfig.getJrnFromAddress();
            }

            if (myTo != null && myTo.Length > 0)
            {
                // Indices 0, 1 and 2 follow the To, CC, BCC order that CustomMimeHeaders gives
                // Recipients.
                pMsg.Fields[myMimeHeaders.getRecipients()[0]].Value = pMsg.To;
                pMsg.To = GlobalConfig.getJournalAddressValue();
            }

            if (pMsg.CC != null && pMsg.CC.Length > 0)
            {
                pMsg.Fields[myMimeHeaders.getRecipients()[1]].Value = pMsg.CC;
                pMsg.CC = string.Empty;
            }
            if (pMsg.BCC != null && pMsg.BCC.Length > 0)
            {
                pMsg.Fields[myMimeHeaders.getRecipients()[2]].Value = pMsg.BCC;
                pMsg.BCC = string.Empty;
            }

            ADODB.Field myDateField = pMsg.Fields["urn:schemas:mailheader:Date"];
            // Date and Message-ID are copied only when the standard header field reads back with
            // an OK status.
            if (myDateField != null && myDateField.Status == ADODB.FieldStatusEnum.adFieldOK)
            {
                pMsg.Fields[myMimeHeaders.getDate()].Value = myDateField.Value.ToString();
            }

            ADODB.Field myMsgIDField = pMsg.Fields["urn:schemas:mailheader:Message-ID"];
            if (myMsgIDField != null && myMsgIDField.Status == ADODB.FieldStatusEnum.adFieldOK)
            {
                pMsg.Fields[myMimeHeaders.getMessageID()].Value = myMsgIDField.Value.ToString();
            }
            
            pMsg.Fields.Update();

            return pMsg;
        }

        /// <summary>
        /// Send an mail and delete it
        /// </summary>
        /// <param name="pMsg"></param>
        private bool journalMail(CDO.IMessage pMsg, string pPath)
        {
            try
            {
                pMsg = formatInternetMail(pMsg);
                if (myMailer.sendmail(GlobalConfig.getJrnFromAddress(), GlobalConfig.getJournalAddressValue(), pMsg))
                {
                    System.IO.File.Delete(pPath);
                    logger.info("Successfully sent mail " + pPath + " and removed from queue");
                    return true;
                }
                else
                {
                    logger.warn("A problem occurred when journaling mail " + pPath);
                }
            }
            catch (Exception e)
            {
                logger.error(e);
            }
            return false;
        }

		#region Mailbox processing
		/// <summary>
		/// Process a user's email,
		/// update the current last retentionDate for the next crawl
		/// </summary>
		/// <param name="pUser"></param>
		/// <returns></returns>
		private int processUserMailbox(User pUser)
		{
			int messageCount = 0;

			bool loadAllTrash = false;

			// The whole trash is read only for users not yet in the trash list, and for the others
			// only the trash items created since the last journal time. A user is added to that
			// list once their trash held messages.
			if (!myTrashUserList.contains(pUser.getLoginName()))
				loadAllTrash = true;

			myMessageRetriever.loadMessagesFromUser(pUser.getLoginName(), pUser.getLastJournalTime(), loadAllTrash);

            GroupwareTypeLibrary.QuickMessage message;
			// Starts at the stored time, so the time never moves backwards: with a stored 10:00
			// and messages modified at 10:05 and then 09:50, it ends at 10:05.
			DateTime maxLastRetentionDate = pUser.getLastJournalTime();

			while(myMessageRetriever.hasMoreMessages())
			{
				message = myMessageRetriever.getNextMessage();
				if (message == null)
					continue;

				try
				{
					try
					{
						if (processMessage(message))
							messageCount++;

						if (message.ModifiedDate > maxLastRetentionDate) maxLastRetentionDate = new DateTime(message.ModifiedDate.Ticks);

						//update user's last journal time
						pUser.setLastJournalTime(maxLastRetentionDate);
						// The user list is saved after every message, whether it was journaled or
						// skipped, so a crash resumes after the last message handled.
						myUserList.serialize();
						logger.info("Updated " + pUser.getLoginName() + "'s last journal time to " + maxLastRetentionDate.ToString());

						//process next message
					}
					catch (MessageRetrieveException)
					{
						// The QuickMessage overload throws this only for IDs not yet listed; the
						// check keeps a repeated ID from rewriting the file.
						if (!myCorruptedMailList.isProcessed(message.MessageID))
						{
							logger.info("Adding message " + message.MessageID + " to corrupted list");
							myCorruptedMailList.addMsgID(message.MessageID, pUser.getLoginName());
							myCorruptedMailList.serialize();
						}
						// The journal time stays unchanged for the failed message, and the rest of
						// the mailbox carries on.
						continue;
					}
				}
				catch (Exception e)
				{
					// Any other error ends this user's processing and propagates up to
					// doJournaling.
					logger.error("Error processing " + pUser.getLoginName() + "'s mailbox");
					throw e;
				}
			}

			logger.info("Loading trash messages");
			ArrayList trashMsgs = myMessageRetriever.getTrashMessages();
            if (trashMsgs != null && trashMsgs.Count > 0)
            {
                System.Collections.IEnumerator enumTrashMsgs = trashMsgs.GetEnumerator();
                int count = 0;
                while (enumTrashMsgs.MoveNext())
                {
                    count++;
                    logger.info("Retrieving trash message " + count + "/" + trashMsgs.Count);
                    try
                    {
                        // Trash entries are full Message objects and go straight to that overload.
                        // Their errors are logged and skipped, and they neither advance the
                        // journal time nor add to the count.
                        GroupwareTypeLibrary.Message msg = (GroupwareTypeLibrary.Message)enumTrashMsgs.Current;
                        this.processMessage(msg);
                    }
                    catch (Exception e)
                    {
                        logger.error("Skipping Trash Message due to error...", e);
                        continue;
                    }
                }
                // The user is marked only when the trash held messages, so an empty trash is read
                // in full again next time.
                myTrashUserList.addUser(pUser.getLoginName());
                myTrashUserList.serialize();
            }

			// The retriever is given the latest time seen and then closed for this user.
			myMessageRetriever.updateLastRetentionDate(maxLastRetentionDate);
			myMessageRetriever.cleanup();

			myMessageRetriever.quit();
			
			return messageCount;
		}

        /// <summary>
        /// Get the GroupwareTypeLibrary.Message from QuickMessage and
        /// call processMessage(GroupwareTypeLibrary.Message msg)
        /// </summary>
        /// <param name="pMsg"></param>
        /// <returns></returns>
        private bool processMessage(GroupwareTypeLibrary.QuickMessage pMsg)
        {
            GroupwareTypeLibrary.Message gwMsg = null;

            try
            {
                logger.info("Loading original message (" + pMsg.MessageID + ")");
                gwMsg = pMsg.Message;
            }
            catch (Exception e)
            {
                logger.error("Cannot load original message", e);
                logger.info("BoxType = " + pMsg.BoxType);
                logger.info("Opened = " + pMsg.Opened);
                logger.info("Private = " + pMsg.Private);

                if (myCorruptedMailList.isProcessed(pMsg.MessageID))
                {
                    logger.error("This message is in the corrupted list, skipping this message");
                    return false;
                }
                else
                {
                    throw new MessageRetrieveException("Error loading original message " + pMsg.MessageID, e);
                }
            }

            return processMessage(gwMsg);
        }

		/// <summary>
		/// First check if (1) the message is internal,
		/// and (2) the message is a mail object
		/// 
		/// Then check if email is already processed
		///   By checking if the message IDs are the same.
		///   If the email has been proceessed, check if BCC is same
		///     If BCC does not match, update BCC
		///   Else perform mail ingestion
		///   
		/// </summary>
		/// <param name="msg"></param>
		/// <returns></returns>
		private bool processMessage(GroupwareTypeLibrary.Message gwmsg)
		{
            if (gwmsg == null)
                return false;
            logger.info("Loaded original message");

            GwMessageProcessor myGwMsgProc = new GwMessageProcessor(gwmsg, myUserList);
            String msgId = myGwMsgProc.getCommonMessageId();
            logger.info("Loaded common message ID (" + msgId + ")");

            try
            {
                if (msgId == null || msgId.Length == 0)
                {
                    logger.info("Message has no common message ID, skipping");
                    return false;
                }

                logger.info("Retrieved common message ID");

                if (journalInternalMailsOnly && !myGwMsgProc.isInternal())
                {
                    logger.info("Not internal mail, skipping");
                    return false;
                }
                logger.info("Found internal mail");

                if (!myGwMsgProc.requireJournaling())
                {
                    logger.info("This message does not require journaling, skipping");
                    return false;
                }
                logger.info("This is a mail object");

                //if is already processed before,
                //check if BCC fields are the same
                if (myJournaledMailList.isProcessed(msgId) || myMailCache.hasMail(msgId))
                {
                    //update BCC
                    try
                    {
                        logger.info("Mail is processed before");
                        ArrayList bccList = myGwMsgProc.getBccList();
                        // A copy without BCC recipients adds nothing to the journaled mail.
                        if (bccList.Count == 0)
                            return false;
                        string cachedMailPath;
                        // Merging rewrites the cached file in place and returns false, because no
                        // new mail is added.
                        if (bccList.Count > 0 && (cachedMailPath = myMailCache.getCachedMailPath(msgId)) != null)
                        {
                            GwMimeMessage cachedMail = new GwMimeMessage(cachedMailPath, myUserList);
                            GwMimeMessage newMail = new GwMimeMessage(myGwMsgProc, myUserList, new CustomMimeHeaders());
                            logger.info("Merging BCC info to " + cachedMailPath);
                            cachedMail.merge(newMail);
                            cachedMail.writeToEmlFile(cachedMailPath);
                            return false;
                        }
                    }
                    catch (AccessViolationException)
                    {
                        logger.error("Error while merging BCC field, skipping");
                        return false;
                    }
                    catch (NullReferenceException)
                    {
                        logger.error("Error while merging BCC field, skipping");
                        return false;
                    }
                    catch (Exception)
                    {
                        logger.error("Error while merging BCC field, skipping");
                        return false;
                    }

                    // Reached when the BCC list is non-empty but no cached path exists; the code
                    // falls through and writes the mail again.
                    logger.info("Needs to update BCC field, but cannot find cached mail, recreating mail");
                }
                else
                {
                    logger.info("Mail is NOT processed before");
                }

                //otherwise ingest the email
                logger.info("Serializing groupwise mail to disk");
                string mailPath = mySerializer.serializeMail(myGwMsgProc, msgId);
                if (mailPath == null)
                    return false;

                // addMsgID ignores an ID already present, so a rewritten mail keeps the path
                // recorded first.
                myJournaledMailList.addMsgID(msgId, mailPath);
                return true;
            }
            catch (Exception e)
            {
                logger.error("Something happened when processing message " + msgId);
                logger.error(e);
                throw e;
            }
            finally
            {
                if (myGwMsgProc != null)
                {
                    myGwMsgProc.destroy();
                    myGwMsgProc = null;
                }
            }
		}

		#endregion

		/// <summary>
		/// Send all the mails waiting in the queue directories
		/// </summary>
		public void sendAllMails()
		{
            //Send all the mail in the directory
            int msgCount = sendJournaledMails();
            Console.Out.WriteLine("Successfully sent " + msgCount + " messages");
            logger.info("Successfully sent " + msgCount + " messages");
		}

		/// <summary>
		/// Journal the messages of all users
		/// </summary>
		/// 
        [STAThread()]
		static void Main(string[] args)
		{
            logger.info("Agent started");
			// The agent is built outside the try, so a failure while loading the persisted state
			// is not caught here.
			GwJrnAgent agent = new GwJrnAgent();

            try
            {
                // Exit code 2 marks success and 1 marks failure; cleanup runs on every path before
                // exiting.
                if (!agent.doJournaling())
                {
                    logger.error("Agent ended unexpectedly");
                    agent.cleanup();
                    Environment.Exit(1);
                }
                else
                {
                    logger.info("Agent ended gracefully");
                    agent.cleanup();
                    Environment.Exit(2);
                }
            }
            catch (Exception e)
            {
                logger.error("Agent ended unexpectedly");
                logger.error(e);
                agent.cleanup();
                Environment.Exit(1);
            }
		}
	}
}
