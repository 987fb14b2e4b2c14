// Stand-in for CDO for Windows 2000 (the message and drop directory objects), built on MimeKit.
// Only the members that the project calls.
using System;
using System.Collections;
using System.IO;
using MimeKit;

namespace CDO
{
	public interface IDataSource
	{
		void OpenObject(object pSource, string pInterfaceName);
		void Save();
	}

	public interface IMessage
	{
		string From { get; set; }
		string To { get; set; }
		string CC { get; set; }
		string BCC { get; set; }
		string Sender { get; set; }
		string Subject { get; set; }
		string TextBody { get; set; }
		bool MimeFormatted { get; set; }
		ADODB.Fields Fields { get; }
		IDataSource DataSource { get; }
		ADODB.Stream GetStream();
		void AddAttachment(string pUrl, string pUser, string pPassword);
	}

	/// <summary>
	/// A MIME message. Header properties are "" when the header is absent, and setting "" removes
	/// the header.
	/// </summary>
	public class MessageClass : IMessage, IDataSource
	{
		private MimeMessage myMime = new MimeMessage();
		private ADODB.Stream mySource;

		public string From { get { return header("From"); } set { setHeader("From", value); } }
		public string To { get { return header("To"); } set { setHeader("To", value); } }
		public string CC { get { return header("Cc"); } set { setHeader("Cc", value); } }
		public string BCC { get { return header("Bcc"); } set { setHeader("Bcc", value); } }
		public string Sender { get { return header("Sender"); } set { setHeader("Sender", value); } }
		public string Subject { get { return header("Subject"); } set { setHeader("Subject", value); } }
		public bool MimeFormatted { get; set; }
		public ADODB.Fields Fields { get { return new ADODB.Fields(myMime.Headers); } }
		public IDataSource DataSource { get { return this; } }

		public string TextBody
		{
			get { return myMime.TextBody ?? ""; }
			set { myMime.Body = new TextPart("plain") { Text = value ?? "" }; }
		}

		private string header(string pName)
		{
			return myMime.Headers[pName] ?? "";
		}

		private void setHeader(string pName, string pValue)
		{
			new ADODB.Fields(myMime.Headers)[pName].Value = pValue;
		}

		/// <summary>
		/// Attaches the file under its own name; its content is read at once.
		/// </summary>
		public void AddAttachment(string pUrl, string pUser, string pPassword)
		{
			string name = pUrl.Substring(pUrl.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
			MimePart part = new MimePart(MimeTypes.GetMimeType(name));
			part.Content = new MimeContent(new MemoryStream(File.ReadAllBytes(pUrl)));
			part.ContentDisposition = new ContentDisposition(ContentDisposition.Attachment);
			part.ContentTransferEncoding = ContentEncoding.Base64;
			part.FileName = name;

			Multipart mixed = myMime.Body as Multipart;
			if (mixed == null)
			{
				mixed = new Multipart("mixed");
				if (myMime.Body != null)
					mixed.Add(myMime.Body);
				myMime.Body = mixed;
			}
			mixed.Add(part);
		}

		/// <summary>
		/// A stream holding the message's MIME text.
		/// </summary>
		public ADODB.Stream GetStream()
		{
			ADODB.Stream stream = new ADODB.Stream();
			stream.myBytes = toBytes();
			return stream;
		}

		/// <summary>
		/// Loads the message from an ADODB stream ("_Stream") and stays bound to it.
		/// </summary>
		public void OpenObject(object pSource, string pInterfaceName)
		{
			mySource = (ADODB.Stream)pSource;
			myMime = MimeMessage.Load(new MemoryStream(mySource.myBytes));
		}

		/// <summary>
		/// Writes the message back to the stream it was opened from.
		/// </summary>
		public void Save()
		{
			if (mySource != null)
				mySource.myBytes = toBytes();
		}

		private byte[] toBytes()
		{
			MemoryStream memory = new MemoryStream();
			myMime.WriteTo(memory);
			return memory.ToArray();
		}
	}

	public class Message : MessageClass
	{
	}

	public interface IMessages : IEnumerable
	{
		string get_FileName(object pMsg);
	}

	public interface DropDirectory
	{
		IMessages GetMessages(string pDirName);
	}

	/// <summary>
	/// The .eml files of a folder as messages. Each file is read whole when the folder is listed
	/// and is not held open, so it can be deleted or moved while the messages are enumerated.
	/// </summary>
	public class DropDirectoryClass : DropDirectory
	{
		public IMessages GetMessages(string pDirName)
		{
			return new Messages(pDirName);
		}

		private class Messages : IMessages
		{
			private ArrayList myMessages = new ArrayList();
			private Hashtable myFiles = new Hashtable();

			public Messages(string pDirName)
			{
				string[] files = Directory.GetFiles(pDirName, "*.eml");
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files)
				{
					MessageClass msg = new MessageClass();
					ADODB.Stream stream = new ADODB.Stream();
					stream.LoadFromFile(file);
					msg.OpenObject(stream, "_Stream");
					myMessages.Add(msg);
					myFiles[msg] = file;
				}
			}

			public string get_FileName(object pMsg)
			{
				return (string)myFiles[pMsg];
			}

			public IEnumerator GetEnumerator()
			{
				return myMessages.GetEnumerator();
			}
		}
	}
}
