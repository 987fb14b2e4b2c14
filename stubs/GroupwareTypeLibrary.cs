// Stand-in for the GroupWise object API (GroupwareTypeLibrary), the mail server's client side,
// over the on-disk domain named by the environment variable GROUPWISE_DOMAIN (see
// AdminTypeLibrary.cs): each *.eml file of a user's folder is a mailbox item and each one in its
// trash/ folder a trash item. Items are read with MimeKit; the GroupWise properties come from
// X-GW-Class, X-GW-Box, X-GW-Opened, X-GW-Private and X-GW-Read headers.
// Only the members that the project calls.
using System;
using System.Collections;
using System.IO;
using MimeKit;

namespace GroupwareTypeLibrary
{
	public enum LoginConstants { MULTILOGIN_FAIL_IF_SAME_AGENT = 1 }
	public enum PeekModeFlagConstants { PEEK_NORMAL = 0 }
	public enum QuickMessagesCreationConstants { CREATION_TIME_AND_BEFORE = 1 }
	public enum MessageBoxTypeConstants { MSGBOX_INCOMING, MSGBOX_OUTGOING, MSGBOX_DRAFT, MSGBOX_PERSONAL }
	public enum AddressTargetTypeConstants { ADDRESS_TARGET_TO = 0, ADDRESS_TARGET_CC = 1, ADDRESS_TARGET_BCC = 2 }
	public enum DIGWRecipient_TargetType { cdoTo = 0, cdoCC = 1, cdoBCC = 2 }
	public enum AttachmentTypeConstants { ATTACHMENT_DATA_FILE_ATT, attachTypeMsg }

	public class GWSession5Class
	{
		private string myAppName = "";
		private string myAppKey = "";

		public void SetTrustedApplicationCredentials(string pName, string pKey)
		{
			myAppName = pName ?? "";
			myAppKey = pKey ?? "";
		}

		/// <summary>
		/// Logs in to a user's mailbox; throws without trusted application credentials or when no
		/// post office of the domain holds the user.
		/// </summary>
		public object MultiLogin(string pUserId, object pCommandLine, string pPassword, LoginConstants pWhenToPrompt, object pReserved)
		{
			if (myAppName.Length == 0 || myAppKey.Length == 0)
				throw new UnauthorizedAccessException("No trusted application credentials");
			string domain = Environment.GetEnvironmentVariable("GROUPWISE_DOMAIN") ?? "";
			if (domain.Length > 0 && Directory.Exists(domain))
			{
				foreach (string po in Directory.GetDirectories(domain))
				{
					if (File.Exists(Path.Combine(po, "wphost.db")) && Directory.Exists(Path.Combine(po, pUserId)))
						return new Account6(Path.Combine(po, pUserId));
				}
			}
			throw new ArgumentException("No post office holds user " + pUserId);
		}

		public void Quit()
		{
		}
	}

	public class Account6
	{
		private const string RETENTION_FILE = "lastretention.txt";
		private string myPath;

		internal Account6(string pPath)
		{
			myPath = pPath;
		}

		public bool PeekMode { get; set; }
		public PeekModeFlagConstants PeekModeFlag { get; set; }

		/// <summary>
		/// Kept in the user's folder, so that a later login reads it back.
		/// </summary>
		public DateTime LastRetentionDate
		{
			get
			{
				string file = Path.Combine(myPath, RETENTION_FILE);
				return File.Exists(file) ? new DateTime(long.Parse(File.ReadAllText(file).Trim())) : DateTime.MinValue;
			}
			set { File.WriteAllText(Path.Combine(myPath, RETENTION_FILE), value.Ticks.ToString()); }
		}

		/// <summary>
		/// The mailbox items modified at or after pDate.
		/// </summary>
		public QuickMessages GetQuickMessagesCollectionExt(DateTime pDate, QuickMessagesCreationConstants pCreation, bool pFlag)
		{
			ArrayList items = new ArrayList();
			foreach (string file in sortedItems(myPath))
			{
				if (File.GetLastWriteTime(file) >= pDate)
					items.Add(new QuickMessage2(file));
			}
			return new QuickMessages(items);
		}

		public Trash Trash { get { return new Trash(Path.Combine(myPath, "trash")); } }

		internal static string[] sortedItems(string pFolder)
		{
			string[] files = Directory.Exists(pFolder) ? Directory.GetFiles(pFolder, "*.eml") : new string[0];
			Array.Sort(files, StringComparer.Ordinal);
			return files;
		}
	}

	/// <summary>
	/// A GroupWise collection: Item counts from 1.
	/// </summary>
	public class ItemCollection<T> : IEnumerable
	{
		private ArrayList myItems;

		internal ItemCollection(ArrayList pItems)
		{
			myItems = pItems;
		}

		public int Count { get { return myItems.Count; } }
		public T Item(int pIndex) { return (T)myItems[pIndex - 1]; }
		public IEnumerator GetEnumerator() { return myItems.GetEnumerator(); }
	}

	public class QuickMessages : ItemCollection<QuickMessage2>
	{
		internal QuickMessages(ArrayList pItems) : base(pItems) { }
	}

	/// <summary>
	/// A mailbox item as the mailbox index shows it, without loading the message.
	/// </summary>
	public class QuickMessage
	{
		private string myFile;
		private Message myMessage;

		internal QuickMessage(string pFile)
		{
			myFile = pFile;
		}

		public string MessageID { get { return Path.GetFileNameWithoutExtension(myFile); } }
		public DateTime ModifiedDate { get { return File.GetLastWriteTime(myFile); } }

		/// <summary>
		/// Throws for an item that does not parse.
		/// </summary>
		public Message Message
		{
			get
			{
				if (myMessage == null)
					myMessage = Message.create(MimeMessage.Load(new MemoryStream(File.ReadAllBytes(myFile))));
				return myMessage;
			}
		}

		public MessageBoxTypeConstants BoxType { get { return Message.box(headers()["X-GW-Box"]); } }
		public bool Opened { get { return Message.flag(headers()["X-GW-Opened"]); } }
		public bool Private { get { return Message.flag(headers()["X-GW-Private"]); } }

		/// <summary>
		/// The item's headers, read leniently: none when even they do not parse.
		/// </summary>
		private HeaderList headers()
		{
			try
			{
				return HeaderList.Load(new MemoryStream(File.ReadAllBytes(myFile)));
			}
			catch (FormatException)
			{
				return new HeaderList();
			}
		}
	}

	public class QuickMessage2 : QuickMessage
	{
		internal QuickMessage2(string pFile) : base(pFile) { }
	}

	public class Message
	{
		protected MimeMessage myMime;

		internal Message(MimeMessage pMime)
		{
			myMime = pMime;
		}

		internal static Message create(MimeMessage pMime)
		{
			Message msg = new Message(pMime);
			return msg.ClassName == "GW.MESSAGE.DOCUMENTREFERENCE" ? new DocumentReference5(pMime) : msg;
		}

		internal static MessageBoxTypeConstants box(string pValue)
		{
			switch ((pValue ?? "").Trim().ToLowerInvariant())
			{
				case "outgoing": return MessageBoxTypeConstants.MSGBOX_OUTGOING;
				case "draft": return MessageBoxTypeConstants.MSGBOX_DRAFT;
				case "personal": return MessageBoxTypeConstants.MSGBOX_PERSONAL;
				default: return MessageBoxTypeConstants.MSGBOX_INCOMING;
			}
		}

		internal static bool flag(string pValue)
		{
			return "true".Equals((pValue ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
		}

		public string ClassName { get { return (myMime.Headers["X-GW-Class"] ?? "GW.MESSAGE.MAIL").Trim(); } }
		public MessageBoxTypeConstants BoxType { get { return box(myMime.Headers["X-GW-Box"]); } }
		public bool Opened { get { return flag(myMime.Headers["X-GW-Opened"]); } }
		public bool Private { get { return flag(myMime.Headers["X-GW-Private"]); } }
		public bool Read { get { return flag(myMime.Headers["X-GW-Read"]); } }
		public string CommonMessageID { get { return myMime.MessageId ?? ""; } }
		public DateTime CreationDate { get { return myMime.Date.LocalDateTime; } }
		public FormattedText Subject { get { return new FormattedText(myMime.Subject); } }
		public FormattedText BodyText { get { return new FormattedText(myMime.TextBody); } }
		public string FromText { get { return myMime.From.ToString(); } }

		public Address Sender
		{
			get
			{
				foreach (MailboxAddress from in myMime.From.Mailboxes)
					return new Address(from);
				return null;
			}
		}

		public Recipients Recipients
		{
			get
			{
				ArrayList list = new ArrayList();
				addRecipients(list, myMime.To, AddressTargetTypeConstants.ADDRESS_TARGET_TO);
				addRecipients(list, myMime.Cc, AddressTargetTypeConstants.ADDRESS_TARGET_CC);
				addRecipients(list, myMime.Bcc, AddressTargetTypeConstants.ADDRESS_TARGET_BCC);
				return new Recipients(list);
			}
		}

		public Recipients ExpandedRecipients { get { return Recipients; } }

		private static void addRecipients(ArrayList pList, InternetAddressList pAddresses, AddressTargetTypeConstants pType)
		{
			foreach (MailboxAddress mailbox in pAddresses.Mailboxes)
				pList.Add(new Recipient(mailbox, pType));
		}

		/// <summary>
		/// An internet mail first holds its whole MIME text as "Mime.822"; then each file part and
		/// each embedded message follows.
		/// </summary>
		public Attachments Attachments
		{
			get
			{
				ArrayList list = new ArrayList();
				if (ClassName == "GW.MESSAGE.MAIL.Internet")
					list.Add(new Attachment("Mime.822", myMime, null));
				foreach (MimeEntity part in myMime.BodyParts)
				{
					if (part is MessagePart)
						list.Add(new Attachment(((MessagePart)part).ContentDisposition?.FileName ?? "", ((MessagePart)part).Message, null));
					else if (part is MimePart && ((MimePart)part).FileName != null)
						list.Add(new Attachment(((MimePart)part).FileName, null, (MimePart)part));
				}
				return new Attachments(list);
			}
		}

		internal void firstFileTo(string pPath)
		{
			foreach (MimePart part in myMime.Attachments)
			{
				using (FileStream file = File.Create(pPath))
					part.Content.DecodeTo(file);
				return;
			}
			throw new FileNotFoundException("The document reference holds no file");
		}
	}

	/// <summary>
	/// A reference to a document; its first attachment stands for the document's file.
	/// </summary>
	public class DocumentReference5 : Message
	{
		internal DocumentReference5(MimeMessage pMime) : base(pMime) { }

		public DocumentVersion DocumentVersion { get { return new DocumentVersion(this); } }
	}

	public class DocumentVersion
	{
		private DocumentReference5 myReference;

		internal DocumentVersion(DocumentReference5 pReference)
		{
			myReference = pReference;
		}

		public void CopyOut(string pPath)
		{
			myReference.firstFileTo(pPath);
		}
	}

	public class FormattedText
	{
		private string myText;

		internal FormattedText(string pText)
		{
			myText = pText ?? "";
		}

		public string PlainText { get { return myText; } }
		public string RTF { get { return myText; } }
	}

	public class Address
	{
		internal Address(MailboxAddress pMailbox)
		{
			DisplayName = pMailbox.Name ?? "";
			EMailAddress = pMailbox.Address;
		}

		public string DisplayName { get; private set; }
		public string EMailAddress { get; private set; }
	}

	public class Recipient : Address
	{
		internal Recipient(MailboxAddress pMailbox, AddressTargetTypeConstants pType) : base(pMailbox)
		{
			TargetType = pType;
		}

		public AddressTargetTypeConstants TargetType { get; private set; }
	}

	public class Recipients : ItemCollection<Recipient>
	{
		internal Recipients(ArrayList pItems) : base(pItems) { }
	}

	public class Attachments : ItemCollection<Attachment>
	{
		internal Attachments(ArrayList pItems) : base(pItems) { }
	}

	/// <summary>
	/// A file part, or an embedded message (ObjType attachTypeMsg) whose Save writes its MIME text.
	/// </summary>
	public class Attachment
	{
		private MimeMessage myMessage;
		private MimePart myPart;

		internal Attachment(string pName, MimeMessage pMessage, MimePart pPart)
		{
			DisplayName = pName;
			myMessage = pMessage;
			myPart = pPart;
		}

		public string DisplayName { get; private set; }

		public AttachmentTypeConstants ObjType
		{
			get { return myPart == null && DisplayName != "Mime.822" ? AttachmentTypeConstants.attachTypeMsg : AttachmentTypeConstants.ATTACHMENT_DATA_FILE_ATT; }
		}

		public Message Message { get { return myPart == null ? Message.create(myMessage) : null; } }

		public void Save(string pPath)
		{
			using (FileStream file = File.Create(pPath))
			{
				if (myPart != null)
					myPart.Content.DecodeTo(file);
				else
					myMessage.WriteTo(file);
			}
		}
	}

	public class Trash
	{
		private string myPath;

		internal Trash(string pPath)
		{
			myPath = pPath;
		}

		public TrashEntries TrashEntries
		{
			get
			{
				ArrayList entries = new ArrayList();
				foreach (string file in Account6.sortedItems(myPath))
					entries.Add(new TrashEntry(file));
				return new TrashEntries(entries);
			}
		}
	}

	public class TrashEntries : ItemCollection<TrashEntry>
	{
		internal TrashEntries(ArrayList pItems) : base(pItems) { }
	}

	public class TrashEntry
	{
		private QuickMessage myItem;

		internal TrashEntry(string pFile)
		{
			myItem = new QuickMessage(pFile);
		}

		/// <summary>
		/// The trashed message, or null when it does not parse.
		/// </summary>
		public Message Message
		{
			get
			{
				try
				{
					return myItem.Message;
				}
				catch (FormatException)
				{
					return null;
				}
			}
		}
	}
}
