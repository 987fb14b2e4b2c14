// Stand-in for the SpecialServices single-instance helper. Mono's named mutexes are per process,
// so one instance is told by an exclusive lock on a file named after the identifier in the temp
// folder. Only the members that the project calls.
using System;
using System.IO;

namespace SpecialServices
{
	public class SingleProgramInstance : IDisposable
	{
		private FileStream myLock;

		public SingleProgramInstance(string pIdentifier)
		{
			try
			{
				myLock = new FileStream(Path.Combine(Path.GetTempPath(), pIdentifier + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
				myLock.Lock(0, 1);
			}
			catch (IOException)
			{
				if (myLock != null)
					myLock.Close();
				myLock = null;
			}
		}

		/// <summary>
		/// True when no other program holds the lock.
		/// </summary>
		public bool IsSingleInstance { get { return myLock != null; } }

		/// <summary>
		/// Stands in for the Windows call that restores the other instance's window; the
		/// console's window stays hidden in the tray, so there is nothing to bring forward.
		/// </summary>
		public void RaiseOtherProcess()
		{
		}

		public void Dispose()
		{
			if (myLock != null)
			{
				myLock.Unlock(0, 1);
				myLock.Close();
				myLock = null;
			}
		}
	}
}
