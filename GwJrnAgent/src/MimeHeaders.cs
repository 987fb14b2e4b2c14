namespace EvraRex
{
	/// <summary>
	/// Names of the header fields that carry a message's addressing. Recipients are indexed as
	/// 0 = To, 1 = CC and 2 = BCC; each getter puts the namespace, when there is one, before the
	/// name.
	/// </summary>
	public class MimeHeaders
	{
		public string Date;
		public string To;
		public string CC;
		public string BCC;
		public string From;
		public string Sender;
		public string MessageID;
		public string[] Recipients;

		private string myNamespace;

		public MimeHeaders(string pNamespace, string[] pRecipients)
		{
			myNamespace = pNamespace;
			Recipients = pRecipients;
		}

		private string qualify(string pName)
		{
			return myNamespace == null ? pName : myNamespace + pName;
		}

		public string getDate() { return qualify(Date); }
		public string getFrom() { return qualify(From); }
		public string getSender() { return qualify(Sender); }
		public string getMessageID() { return qualify(MessageID); }

		public string[] getRecipients()
		{
			return new string[3] { qualify(Recipients[0]), qualify(Recipients[1]), qualify(Recipients[2]) };
		}
	}
}
