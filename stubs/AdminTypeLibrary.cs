// Stand-in for the GroupWise administration API (AdminTypeLibrary), over a domain kept on disk:
// <domain>/wpdomain.db marks the domain, <domain>/<po>/wphost.db a post office, and every other
// folder of a post office is a user, whose optional name.txt holds "Given Surname".
// Only the members that the project calls.
using System;
using System.Collections;
using System.IO;

namespace AdminTypeLibrary
{
	public class SystemClass
	{
		public Domain ConnectedDomain { get; private set; }

		/// <summary>
		/// Throws unless the path holds a domain database.
		/// </summary>
		public void Connect(string pPath)
		{
			if (!File.Exists(Path.Combine(pPath, "wpdomain.db")))
				throw new IOException("No domain database in " + pPath);
			ConnectedDomain = new Domain(pPath);
		}
	}

	public class Domain
	{
		private string myPath;

		internal Domain(string pPath)
		{
			myPath = pPath;
		}

		public string Name { get { return Path.GetFileName(myPath.TrimEnd('/', '\\')); } }
		public PostOffices PostOffices { get { return new PostOffices(myPath); } }
	}

	public class PostOffices
	{
		private string myPath;

		internal PostOffices(string pPath)
		{
			myPath = pPath;
		}

		public PostOfficesIterator CreateIterator()
		{
			return new PostOfficesIterator(myPath);
		}
	}

	public class PostOffice
	{
		private string myPath;

		internal PostOffice(string pPath)
		{
			myPath = pPath;
		}

		public string Name { get { return Path.GetFileName(myPath); } }
		public Users Users { get { return new Users(myPath); } }
	}

	public class Users
	{
		private string myPath;

		internal Users(string pPath)
		{
			myPath = pPath;
		}

		public UsersIterator CreateIterator()
		{
			return new UsersIterator(myPath);
		}
	}

	public class User
	{
		internal User(string pPath)
		{
			Name = Path.GetFileName(pPath);
			GivenName = "";
			Surname = "";
			string nameFile = Path.Combine(pPath, "name.txt");
			if (File.Exists(nameFile))
			{
				string[] names = File.ReadAllLines(nameFile);
				string[] parts = names.Length > 0 ? names[0].Trim().Split(new char[] { ' ' }, 2) : new string[0];
				GivenName = parts.Length > 0 ? parts[0] : "";
				Surname = parts.Length > 1 ? parts[1].Trim() : "";
			}
		}

		public string Name { get; private set; }
		public string GivenName { get; private set; }
		public string Surname { get; private set; }
	}

	/// <summary>
	/// Steps through the sub-folders of a folder in name order; Next() gives null at the end.
	/// </summary>
	public abstract class FolderIterator
	{
		private Queue myFolders;

		internal FolderIterator(string pPath)
		{
			string[] folders = Directory.GetDirectories(pPath);
			Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
			myFolders = new Queue();
			foreach (string folder in folders)
			{
				if (accepts(folder))
					myFolders.Enqueue(folder);
			}
		}

		internal abstract bool accepts(string pFolder);
		internal abstract object create(string pFolder);

		public object Next()
		{
			return myFolders.Count > 0 ? create((string)myFolders.Dequeue()) : null;
		}
	}

	public class PostOfficesIterator : FolderIterator
	{
		internal PostOfficesIterator(string pPath) : base(pPath) { }
		internal override bool accepts(string pFolder) { return File.Exists(Path.Combine(pFolder, "wphost.db")); }
		internal override object create(string pFolder) { return new PostOffice(pFolder); }
	}

	public class UsersIterator : FolderIterator
	{
		internal UsersIterator(string pPath) : base(pPath) { }
		internal override bool accepts(string pFolder) { return true; }
		internal override object create(string pFolder) { return new User(pFolder); }
	}
}
