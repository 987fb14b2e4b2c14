/*
 * Wraps one groupware message together with a user list and answers journaling questions about it:
 * whether it needs journaling, who sent and received it, whether it stayed internal, and its text
 * and attachments. Most accessors catch library exceptions, log them and return an empty string,
 * null or false, so callers continue with partial data. The static counters record which recipient
 * view getRecipients managed to read, and they are shared by every instance.
 */
using System;
using System.Collections;

using GroupwareTypeLibrary;

namespace EvraRex
{
	public class GwMessageProcessor
	{
		private static Logger logger = new Logger("GwMessageProcessor");
		/// <summary>
		/// Incremented only when getRecipients had to fall back to the plain recipient list.
		/// </summary>
		public static int rcptsAccessCount = 0;
		public static int expandedRcptsAccessCount = 0;
		private GroupwareTypeLibrary.Message myMessage;
		private UserList myUserList;

		public GwMessageProcessor(GroupwareTypeLibrary.Message pMsg, UserList pUserList)
		{
			myMessage = pMsg;
			myUserList = pUserList;
		}

		public void destroy()
		{
			myMessage = null;
			myUserList = null;
		}

		/// <summary>
		/// Drafts and personal items are governed only by the two config flags; incoming and
		/// outgoing items always qualify; any other box type returns false.
		/// </summary>
		public bool requireJournaling()
		{
			if(isDraft())
			{
				if(GlobalConfig.isJournalingDraft())
				{
					return true;
				}
				else
				{
					return false;
				}
			}
			else if(isPersonal())
			{
				if(GlobalConfig.isJournalingPersonal())
				{
					return true;
				}
				else
				{
					return false;
				}
			}

			if(isIncoming() || isOutgoing())
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Never returns null. Recipients that cannot be read are logged and skipped, and an
		/// exception part way through keeps the BCC entries gathered so far.
		/// </summary>
		public System.Collections.ArrayList getBccList()
		{
			System.Collections.ArrayList list = new System.Collections.ArrayList();
			try
			{
				Recipients rcpts = getRecipients();
				if(rcpts != null)
				{
					// The recipient collection is 1-based, so the loop runs from 1 to Count
					// inclusive.
					for(int i =1; i <= rcpts.Count; ++i)
					{
						Recipient rcpt = getRecipient(rcpts, i);
						if(rcpt == null)
							logger.error("Error retrieving recipient " + i);
						else if(rcpt.TargetType == AddressTargetTypeConstants.ADDRESS_TARGET_BCC)
						{
							list.Add(rcpt);
						}
					}
				}
			}
			catch(Exception ex)
			{
				logger.error("Error retrieving BCC list", ex);
			}

			return list;
		}

		/// <summary>
		/// Returns null instead of throwing, so loops can skip one bad entry.
		/// </summary>
		public Recipient getRecipient(Recipients pRcpts, int pIndex)
		{
			Recipient rcpt = null;
			try
			{
				rcpt = pRcpts.Item(pIndex);
			}
			catch(Exception ex)
			{
				logger.error("Error getting recipient " + pIndex, ex);
				return null;
			}

			return rcpt;
		}

		public string getSenderEmail()
		{
			string SenderEmail;

			try
			{
				SenderEmail = myMessage.Sender.EMailAddress;
			}
			catch(Exception ex)
			{
				logger.error("Error getting sender's email address", ex);
				return "";
			}

			return SenderEmail;
		}

		/// <summary>
		/// Like the other string accessors, this returns "" on failure; getMessageType returns null
		/// instead.
		/// </summary>
		public string getSenderDisplayName()
		{
			string DisplayName;

			try
			{
				DisplayName = myMessage.Sender.DisplayName;
			}
			catch(Exception ex)
			{
				logger.error("Error getting sender's display name", ex);
				return "";
			}

			return DisplayName;
		}

		public string getCommonMessageId()
		{
			string CommonMessageId;
			try
			{
				CommonMessageId = myMessage.CommonMessageID;
			}
			catch(Exception ex)
			{
				logger.error("Error getting common message ID", ex);
				return "";
			}
			return CommonMessageId;
		}

		public string getCreationDate()
		{
			string retVal;
			try
			{
				// Month/day/four-digit year with a 12-hour clock and AM/PM marker; the separators
				// and marker come from the current culture.
				retVal = myMessage.CreationDate.ToString("MM/dd/yyyy hh:mm:ss tt");
			}
			catch(Exception ex)
			{
				logger.error("Error getting creation date", ex);
				return "";
			}
			return retVal;
		}

		public string getMessageType()
		{
			string type;
			try 
			{
				type = myMessage.BoxType.ToString();
			}
			catch(Exception ex)
			{
				logger.info("Cannot load Message Type", ex);
				return null;
			}
			return type;
		}

		/// <summary>
		/// Unlike its neighbours this has no try/catch, so library errors reach the caller.
		/// </summary>
		public string getFromText()
		{
			return myMessage.FromText;
		}

		/// <summary>
		/// Prefers the expanded recipient list and falls back to the plain list only if reading the
		/// expanded one throws. Returns null if both fail.
		/// </summary>
		public Recipients getRecipients()
		{
			Recipients rcpts = null;
			try
			{
				rcpts = myMessage.ExpandedRecipients;
				++expandedRcptsAccessCount;
			}
			catch (Exception ex1)
			{
				logger.error("Cannot retrieve Expanded Recipients (Does this user have permission to view Expanded Recipients?)", ex1);
				try
				{
					rcpts = myMessage.Recipients;
					++rcptsAccessCount;
				}
				catch (Exception ex2)
				{
					logger.error("Error retrieving Normal Recipients", ex2);
				}
			}

			return rcpts;
		}

		public Attachments getAttachments()
		{
			Attachments atts = null;
			try
			{
				atts = myMessage.Attachments;
			}
			catch(Exception ex)
			{
				logger.error("Error retrieving attachments", ex);
			}

			return atts;
		}

		public Attachment getAttachment(Attachments pAtts, int pIndex)
		{
			Attachment att = null;
			try
			{
				att = pAtts.Item(pIndex);
			}
			catch(Exception ex)
			{
				logger.error("Error getting attachment " + pIndex, ex);
			}

			return att;
		}

		private bool isDraft()
		{
			if(myMessage.BoxType == MessageBoxTypeConstants.MSGBOX_DRAFT)
				return true;

			return false;
		}

		private bool isPersonal()
		{
			if(myMessage.BoxType == MessageBoxTypeConstants.MSGBOX_PERSONAL)
				return true;

			return false;
		}

		private bool isIncoming()
		{
			if(myMessage.BoxType == MessageBoxTypeConstants.MSGBOX_INCOMING)
				return true;

			return false;
		}

		private bool isOutgoing()
		{
			if(myMessage.BoxType == MessageBoxTypeConstants.MSGBOX_OUTGOING)
				return true;

			return false;
		}

		/// <summary>
		/// Internet-class mail is never internal. Otherwise one internal BCC recipient is enough,
		/// for example an external To with an internal BCC gives true. Failing that, every non-BCC
		/// recipient must be internal. getRecipients is read twice here, once inside getBccList.
		/// </summary>
		public bool isInternal()
		{
			if(myMessage.ClassName.Equals("GW.MESSAGE.MAIL.Internet"))
				return false;

			ArrayList BccList = getBccList();
			if(BccList.Count > 0)
			{
				if(hasInternal(BccList))
				{
					return true;
				}
			}

			if(isInternalAll(getRecipients()))
			{
				return true;
			}

			return false;
			
		}

		/// <summary>
		/// BCC entries are skipped because the caller has already checked them. A null collection
		/// gives false, while an empty one gives true because the loop never runs. Item errors are
		/// not caught here.
		/// </summary>
		private bool isInternalAll(Recipients pRcpts)
		{
			if(pRcpts == null)
				return false;

			for(int i =1; i <= pRcpts.Count; ++i)
			{
				Recipient rcpt = pRcpts.Item(i);
				if(rcpt.TargetType != AddressTargetTypeConstants.ADDRESS_TARGET_BCC)
				{
					if(!isInternal(rcpt))
						return false;
				}

			}

			return true;
		}

		private bool isInternal(Recipient pRcpt)
		{
			return myUserList.isInternalAddress(pRcpt.EMailAddress);
		}

		private bool hasInternal(ArrayList pList)
		{
			for(int i = 0; i < pList.Count; ++i)
			{
			if(isInternal((Recipient)pList[i]))
					return true;
			}

			return false;
		}

		/// <summary>
		/// Returns the first attachment whose display name is "Mime.822", or null when there is
		/// none or the attachments cannot be read.
		/// </summary>
		public GroupwareTypeLibrary.Attachment getMimeAtt()
		{
			Attachments atts = getAttachments();

			if(atts == null)
				return null;

			for(int i = 1; i <= atts.Count; ++i)
			{
				GroupwareTypeLibrary.Attachment att = getAttachment(atts,i);

				if(att != null && att.DisplayName.Equals("Mime.822"))
				{
					logger.info("Found Mime.822");
					// Logs the attachment's type next to the data-file constant so the two can be
					// compared in the log.
					logger.info("Object Type = " + att.ObjType + "(" + GroupwareTypeLibrary.AttachmentTypeConstants.ATTACHMENT_DATA_FILE_ATT + ")");

					return att;
				}
			}

			return null;
		}

		public bool isInternetMail()
		{
			if(myMessage.ClassName.Equals("GW.MESSAGE.MAIL.Internet"))
				return true;

			return false;
		}
		
		public string getSubject()
		{
			string Subject;
			try
			{
				Subject = getPlainText(myMessage.Subject);
			}
			catch(Exception ex)
			{
				logger.error("Error getting subject line", ex);
				logger.info("Cannot load subject line, returning empty string");
				return "";
			}
			return Subject;
		}

		/// <summary>
		/// Tries plain text first and then RTF. Both helpers rethrow, which makes the fallback
		/// possible. If both fail, this returns "".
		/// </summary>
		public string getBodyText()
		{
			string BdyTxt;
			try 
			{
				BdyTxt = getPlainText(myMessage.BodyText);
				return BdyTxt;
			}
			catch(Exception ex1)
			{
				try
				{
					BdyTxt = getRtfText(myMessage.BodyText);
					return BdyTxt;
				}
				catch(Exception ex2){}
			}
			
			logger.info("Cannot load body text, returning empty string");
			return "";
		}

		/// <summary>
		/// Logs the failure and rethrows, so the caller decides on a fallback.
		/// </summary>
		public string getRtfText(FormattedText pText)
		{
			try 
			{
				return pText.RTF;
			}
			catch(Exception ex)
			{
				logger.error("Error retrieving RTF part of FormattedText");
				throw ex;
			}
		}

		public string getPlainText(FormattedText pText)
		{
			try 
			{
				return pText.PlainText;
			}
			catch(Exception ex)
			{
				logger.error("Error retrieving plain text part of FormattedText");
				throw ex;
			}
		}

		/// <summary>
		/// An unreadable flag is reported as unread.
		/// </summary>
		public bool getMsgReadFlag()
		{
			bool readFlag = false;
			try
			{
				readFlag = myMessage.Read;
			}
			catch(Exception ex)
			{
				logger.warn("Error reading message read flag", ex);
				return false;
			}

			return readFlag;
 
		}
	}
}
