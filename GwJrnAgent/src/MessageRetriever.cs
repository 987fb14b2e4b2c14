/*
 * Opens a groupware session with trusted-application credentials read from an INI file, logs into
 * one mailbox at a time in peek mode, and gathers its messages and trash entries. Messages go into
 * a SortedList keyed by modified time and ID, and callers walk them with hasMoreMessages and
 * getNextMessage. cleanup drops per-mailbox state but keeps the session, so the next load reuses
 * it and rebuilds the lists. quit ends the session.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

using GroupwareTypeLibrary;

namespace EvraRex
{
	public class MessageRetriever
	{
		private static Logger logger = new Logger("MessageRetriever");

		private GWSession5Class			myGwApp;
		private Account6				myCurAcct;
		private string					myTrustedAppKey;
		private string					myTrustedAppName;
		private QuickMessages			myMessages;
		private ArrayList				myTrashMessages;
		/// <summary>
		/// Holds QuickMessage2 items keyed by a string made from the modified-date ticks followed
		/// by the message ID.
		/// </summary>
		private SortedList				mySortedMessages = null;
		/// <summary>
		/// Cursor into mySortedMessages. It is reset by every load and advanced by getNextMessage.
		/// </summary>
		private int						myMessageCounter = 0;
		
		private int						myTotalMessageCounter = 1;

		public MessageRetriever()
		{
			initGwApp();				
		}

		/// <summary>
		/// If the INI values cannot be read or are rejected, myGwApp is set to null, and the next
		/// loadMessagesFromUser tries again.
		/// </summary>
		private void initGwApp()
		{
			myGwApp = new GWSession5Class();
			myTrashMessages = new ArrayList();
			mySortedMessages = new SortedList();
			
			try
			{
				IniFile iniFile = new IniFile(GlobalConfig.getTrustedAppIniFile());
				myTrustedAppName = iniFile.IniReadValue("GroupWiseJournaling", "TAppName");
				myTrustedAppKey = iniFile.IniReadValue("GroupWiseJournaling", "Key");
				myGwApp.SetTrustedApplicationCredentials(myTrustedAppName, myTrustedAppKey);
			}
			catch
			{
				logger.error("Cannot read values from \"" + GlobalConfig.getTrustedAppIniFile() + "\"");
				myGwApp = null;
			}
		}

		// Retrieves the emails modified at or after "pTime"
		public void loadMessagesFromUser(string pUsername, DateTime pTime, bool loadAllTrash)
		{
			myMessageCounter = 0;

			if(myGwApp == null)
			{
				initGwApp();
				if(myGwApp == null)
				{
					// cleanup sets both lists to null, and they are created again only once a
					// session is ready. If the retry fails, hasMoreMessages returns false because
					// mySortedMessages is null.
					this.cleanup();
					return;
				}
			}
			// cleanup between mailboxes drops both lists, so they are made again for this one.
			if (mySortedMessages == null) mySortedMessages = new SortedList();
			if (myTrashMessages == null) myTrashMessages = new ArrayList();

			try
			{
				// When login fails, the lists stay as they were: empty after cleanup, or still
				// holding an earlier mailbox's entries if cleanup was not called.
				Account6 acct	= (Account6) myGwApp.MultiLogin(pUsername, null, "", LoginConstants.MULTILOGIN_FAIL_IF_SAME_AGENT, null);
				acct.PeekMode = true;
				acct.PeekModeFlag = PeekModeFlagConstants.PEEK_NORMAL;
				logger.info("Logged in as " + pUsername + " in peek mode");
				myCurAcct		= acct;

			}
			catch(Exception ex)
			{
				logger.error("Cannot login as " + pUsername);
				Console.Out.WriteLine("Cannot login as " + pUsername);
				logger.error(ex);
				myMessages = null;
				return;
			}

			try
			{
				logger.info("Last Retention Date = " + myCurAcct.LastRetentionDate);
				// Gets the messages modified at or after pTime.
				myMessages = myCurAcct.GetQuickMessagesCollectionExt(pTime, QuickMessagesCreationConstants.CREATION_TIME_AND_BEFORE, true);
				
				logger.info("Loaded " + pUsername + "'s mails (" + myMessages.Count + ")");
				Console.Out.WriteLine("Loaded " + pUsername + "'s mails (" + myMessages.Count + ")");

				int i = 1;
				for(; i<= myMessages.Count; ++i)
				{
					QuickMessage2 msg = null;
					try
					{
						msg = myMessages.Item(i);
						try
						{
							// Adding ticks to the ID string concatenates them, for example
							// 638400000000000000 and "ABC" give "638400000000000000ABC". Tick
							// counts for current dates have the same digit count, so the string
							// order follows time. A duplicate key throws, and that message is
							// logged and skipped.
							mySortedMessages.Add(msg.ModifiedDate.Ticks + msg.MessageID, msg);
						}
						catch(Exception ex)
						{
							logger.error("Error adding message " + i + " to sorted list", ex);
						}
					}
					catch(Exception ex)
					{
						logger.error("Error retrieving mail " +i+ " (ExpandedRcptsCount: " + GwMessageProcessor.expandedRcptsAccessCount + " RcptsCount: " + GwMessageProcessor.rcptsAccessCount + ")", ex);
					}
				}
			}
			catch(Exception)
			{
				logger.error("Could not retrieve emails");
				myMessages = null;
				return;
			}

			// Retrieve messages from the trash
			TrashEntries trashEntries = myCurAcct.Trash.TrashEntries;
			if(trashEntries != null)
			{
				int count = trashEntries.Count;
				// Trash entries are read from Count down to 1. Only access violations are caught
				// per entry; other exceptions leave this method.
				while(count > 0)
				{
					try
					{
						TrashEntry curEntry = trashEntries.Item(count);
						// With loadAllTrash set, the creation-date filter is bypassed.
						if (curEntry != null && curEntry.Message != null && (loadAllTrash || curEntry.Message.CreationDate >= pTime))
						{
							myTrashMessages.Add(curEntry.Message);
						}
					}
					catch (System.AccessViolationException)
					{
						logger.error("Error accessing Trash message " + count);
					}
					--count;
				}
			}
			logger.info("Loaded " + myTrashMessages.Count + " messages from Trash");
			Console.Out.WriteLine("Loaded " + myTrashMessages.Count + " messages from Trash");
		}

		/// <summary>
		/// Throws after cleanup until a load recreates the list.
		/// </summary>
		public int getMessageCount()
		{
			return mySortedMessages.Count;
		}

		/// <summary>
		/// The caller must check hasMoreMessages first, because GetByIndex throws past the end.
		/// </summary>
		public QuickMessage getNextMessage()
		{
			QuickMessage nextMsg = (QuickMessage) mySortedMessages.GetByIndex(myMessageCounter);
			myMessageCounter++;
			myTotalMessageCounter++;
			return nextMsg;
		}

		public ArrayList getTrashMessages()
		{
			return myTrashMessages;
		}

		public bool hasMoreMessages()
		{
			return mySortedMessages != null && myMessageCounter < mySortedMessages.Count;
		}

		public void quit()
		{
			logger.info("Terminating TrustedApp...");
			if(myGwApp != null) 
			{
				try
				{
					myGwApp.Quit();
				}
				catch
				{
					logger.error("Cannot quit application");
				}
			}

			myGwApp = null;
			// Forces a collection after the session reference is released.
			System.GC.Collect();
		}

		public void cleanup()
		{
			if(myCurAcct != null) logger.info("Cleaning up MessageRetriever");
			myCurAcct = null;
			myMessages = null;
			if(mySortedMessages != null)
			{
				mySortedMessages.Clear();
				mySortedMessages = null;
			}

			if(myTrashMessages != null)
			{
				myTrashMessages.Clear();
				myTrashMessages = null;
			}
		}

		/// <summary>
		/// Acts only when the config flag is on and an account is logged in; failures are logged as
		/// warnings.
		/// </summary>
		public void updateLastRetentionDate(DateTime pDate)
		{
			if(GlobalConfig.isUpdateRetentionDate() && myCurAcct != null)
			{
				try
				{
					logger.info("Updating last retention date to " + pDate);
					myCurAcct.LastRetentionDate = pDate;
				}
				catch(Exception ex)
				{
					logger.warn("Cannot update last retention date", ex);
				}
			}
		}
	}
}
