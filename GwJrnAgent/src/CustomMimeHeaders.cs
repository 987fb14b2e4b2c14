/*
 * Names the custom X-Gwa headers that hold a message's original date, addresses, sender and
 * message ID; Recipients lists the To, CC and BCC names in that order.
 */
namespace EvraRex
{
	/// <summary>
	/// Summary description for CustomMimeHeaders.
	/// </summary>
	public class CustomMimeHeaders : MimeHeaders
	{
		public CustomMimeHeaders():base(null, null)
		{
            this.Date = "X-Gwa-Date";
            this.To = "X-Gwa-To";
            this.CC = "X-Gwa-CC";
            this.BCC = "X-Gwa-BCC";
            this.From = "X-Gwa-From";
            this.Sender = "X-Gwa-Sender";
            this.MessageID = "X-Gwa-Message-ID";

            this.Recipients = new string[3] { this.To, this.CC, this.BCC };
		}
	}
}
