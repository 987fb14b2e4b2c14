using System;

namespace EvraRex
{
	/// <summary>
	/// A mailbox owner and the modified date up to which the mailbox has been journaled.
	/// </summary>
	[Serializable]
	public class User
	{
		private string myLoginName;
		private string myFullName;
		private DateTime myLastJournalTime;

		public User(string pLoginName, string pFullName, DateTime pLastJournalTime)
		{
			myLoginName = pLoginName;
			myFullName = pFullName;
			myLastJournalTime = pLastJournalTime;
		}

		public string getLoginName() { return myLoginName; }
		public DateTime getLastJournalTime() { return myLastJournalTime; }
		public void setLastJournalTime(DateTime pTime) { myLastJournalTime = pTime; }
	}
}
