using System;

namespace EvraRex
{
	/// <summary>
	/// Summary description for GwAddress.
	/// </summary>
	public class GwAddress
	{
		private static Logger logger = new Logger("GwAddress");

		/// <summary>
		/// "Name &lt;a@b&gt;" and "\"Name\" &lt;a@b&gt;" give the display name "Name" and the email
		/// "a@b". Without both angle brackets, or with '&gt;' before '&lt;', the whole line becomes
		/// the email and the display name stays empty.
		/// </summary>
		public GwAddress(String pLine)
		{
			int a = pLine.IndexOf('<');
			int b = pLine.IndexOf('>');
			
			if (a == -1 || b == -1)
			{
				this.email = pLine;
				return;
			}

			if (b < a) 
			{
				logger.warn("Invalid address format: " + pLine);
				email = pLine;
				return;
			}

			// This is always true here, because a == -1 has already returned.
			if (a > -1)
			{
				this.displayName = pLine.Substring(0, a).Trim().Trim('"');
				this.email = pLine.Substring(a+1, b-a-1).Trim();
				return;
			}
			else 
			{
				logger.warn("Unexpected address format: " + pLine);
				return;
			}
		}

		private String displayName = "";
		private String email = "";

		public string getDisplayName() { return this.displayName; }
		public string getEmail() { return this.email; }
	}
}
