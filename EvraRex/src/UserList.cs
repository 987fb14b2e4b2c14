using System;
using System.Collections;
using System.IO;

namespace EvraRex
{
	/// <summary>
	/// The users of the domain by login name, with the domain's name and its post offices. It
	/// tells internal addresses from external ones and turns internal ones into SMTP form.
	/// </summary>
	[Serializable]
	public class UserList
	{
		private Hashtable myUsers = new Hashtable();
		private string myDomain = "";
		private ArrayList myPostOffices = new ArrayList();

		public Hashtable getUsers() { return myUsers; }
		public User getUser(string pLogin) { return (User)myUsers[pLogin]; }
		public void addUser(string pLogin, User pUser) { myUsers[pLogin] = pUser; }
		public void setUser(string pLogin, User pUser) { myUsers[pLogin] = pUser; }
		public bool contains(string pLogin) { return myUsers.Contains(pLogin); }
		public void setDomain(string pDomain) { myDomain = pDomain; }

		public void addPostOffice(string pName)
		{
			if (!myPostOffices.Contains(pName))
				myPostOffices.Add(pName);
		}

		public void serialize()
		{
			Serializer.writeSerializedObjToFile(Serializer.serializeBinary(this), GlobalConfig.getUserListFile());
		}

		/// <summary>
		/// The stored user list, or null when its file is missing or unreadable.
		/// </summary>
		public static UserList loadDefaultUserList()
		{
			try
			{
				if (File.Exists(GlobalConfig.getUserListFile()))
					return (UserList)Serializer.readFromSerializedFile(GlobalConfig.getUserListFile());
			}
			catch
			{
				//nothing
			}
			return null;
		}

		/// <summary>
		/// "login", "login.PO", "login.PO.domain", "login.domain" and "login@domain" name a user of
		/// this list; login, post office and domain match in any case.
		/// </summary>
		public bool isInternalAddress(string pAddress)
		{
			if (pAddress == null || pAddress.Length == 0)
				return false;

			string local = pAddress;
			int at = pAddress.IndexOf('@');
			if (at >= 0)
			{
				if (!isDomain(pAddress.Substring(at + 1)))
					return false;
				local = pAddress.Substring(0, at);
			}

			int dot = local.IndexOf('.');
			if (findLogin(dot < 0 ? local : local.Substring(0, dot)) == null)
				return false;
			if (dot < 0)
				return true;

			string rest = local.Substring(dot + 1);
			if (isPostOffice(rest) || isDomain(rest))
				return true;
			dot = rest.IndexOf('.');
			return dot > 0 && isPostOffice(rest.Substring(0, dot)) && isDomain(rest.Substring(dot + 1));
		}

		/// <summary>
		/// "jsmith.PO1" gives "jsmith@example.com": the login as stored, then the domain.
		/// </summary>
		public string convertToSmtpEmail(string pAddress)
		{
			string local = pAddress.Split('@')[0];
			return findLogin(local.Split('.')[0]) + "@" + myDomain;
		}

		private string findLogin(string pName)
		{
			foreach (string login in myUsers.Keys)
			{
				if (login.Equals(pName, StringComparison.OrdinalIgnoreCase))
					return login;
			}
			return null;
		}

		private bool isPostOffice(string pName)
		{
			foreach (string po in myPostOffices)
			{
				if (po.Equals(pName, StringComparison.OrdinalIgnoreCase))
					return true;
			}
			return false;
		}

		private bool isDomain(string pName)
		{
			return myDomain.Length > 0 && myDomain.Equals(pName, StringComparison.OrdinalIgnoreCase);
		}
	}
}
