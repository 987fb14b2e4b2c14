namespace EvraRex
{
	/// <summary>
	/// The standard mail header fields, as CDO names them.
	/// </summary>
	public class StandardMimeHeaders : MimeHeaders
	{
		public StandardMimeHeaders() : base("urn:schemas:mailheader:", null)
		{
			this.Date = "date";
			this.To = "to";
			this.CC = "cc";
			this.BCC = "bcc";
			this.From = "from";
			this.Sender = "sender";
			this.MessageID = "message-id";

			this.Recipients = new string[3] { this.To, this.CC, this.BCC };
		}
	}
}
