// Stand-in for Microsoft ActiveX Data Objects (ADODB) as CDO uses it here: a byte stream that
// loads and saves files, and message header fields. Only the members that the project calls.
using System.IO;
using System.Text;
using MimeKit;

namespace ADODB
{
	public enum ConnectModeEnum { adModeUnknown = 0 }
	public enum StreamOpenOptionsEnum { adOpenStreamUnspecified = -1 }
	public enum SaveOptionsEnum { adSaveCreateNotExist = 1, adSaveCreateOverWrite = 2 }
	public enum StreamReadEnum { adReadAll = -1 }
	public enum FieldStatusEnum { adFieldOK = 0, adFieldDoesNotExist = 16 }

	/// <summary>
	/// The bytes of a document, here a MIME message.
	/// </summary>
	public class Stream
	{
		internal byte[] myBytes = new byte[0];

		public void Open(object pSource, ConnectModeEnum pMode, StreamOpenOptionsEnum pOptions, string pUser, string pPassword)
		{
			myBytes = new byte[0];
		}

		public void LoadFromFile(string pFile)
		{
			myBytes = File.ReadAllBytes(pFile);
		}

		public void Flush()
		{
		}

		public void SaveToFile(string pFile, SaveOptionsEnum pOptions)
		{
			if (pOptions != SaveOptionsEnum.adSaveCreateOverWrite && File.Exists(pFile))
				throw new IOException(pFile + " already exists");
			File.WriteAllBytes(pFile, myBytes);
		}

		/// <summary>
		/// The text of the stream; a count other than adReadAll reads that many characters.
		/// </summary>
		public string ReadText(int pNumChars)
		{
			string text = Encoding.UTF8.GetString(myBytes);
			return pNumChars < 0 || pNumChars >= text.Length ? text : text.Substring(0, pNumChars);
		}
	}

	/// <summary>
	/// A header of a message: "urn:schemas:mailheader:X" and a bare "X" both name header X.
	/// </summary>
	public class Field
	{
		private const string MAILHEADER = "urn:schemas:mailheader:";
		private HeaderList myHeaders;
		private string myName;

		internal Field(HeaderList pHeaders, string pName)
		{
			myHeaders = pHeaders;
			myName = pName.StartsWith(MAILHEADER) ? pName.Substring(MAILHEADER.Length) : pName;
		}

		/// <summary>
		/// The header's text, or null when the message has no such header; setting null or ""
		/// removes it.
		/// </summary>
		public object Value
		{
			get { return myHeaders[myName]; }
			set
			{
				string text = value == null ? "" : value.ToString();
				if (text.Length == 0)
					myHeaders.RemoveAll(myName);
				else
					myHeaders[myName] = text;
			}
		}

		public FieldStatusEnum Status
		{
			get { return myHeaders.Contains(myName) ? FieldStatusEnum.adFieldOK : FieldStatusEnum.adFieldDoesNotExist; }
		}
	}

	public class Fields
	{
		private HeaderList myHeaders;

		internal Fields(HeaderList pHeaders)
		{
			myHeaders = pHeaders;
		}

		public Field this[string pName]
		{
			get { return new Field(myHeaders, pName); }
		}

		/// <summary>
		/// Field values are written to the message at once, so there is nothing left to commit.
		/// </summary>
		public void Update()
		{
		}
	}
}
