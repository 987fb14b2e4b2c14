using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MimeKit;

// Every test rewrites the one settings file beside the programs, so they run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// A fresh working folder, made the current folder, with GwJrn.ini pointing every path into it.
	/// </summary>
	public class Workspace : IDisposable
	{
		public readonly string Dir;
		public readonly string Domain;

		public Workspace(params string[] pSettings)
		{
			Dir = Path.Combine(Path.GetTempPath(), "gwjrn-" + Guid.NewGuid().ToString("N")) + "/";
			Directory.CreateDirectory(Dir);
			Environment.CurrentDirectory = Dir;
			Domain = Dir + "example.com";
			var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
			{
				{ "TAppName", "GwJrn" }, { "Key", "key" }, { "TrustedAppIniFile", Ini },
				{ "DomainPath", Domain }, { "JournalAddress", "journal@example.com" },
				{ "JrnFromAddress", "gwjournal@example.com" }, { "SmtpHost", "localhost" },
				{ "LogFile", Dir + "GwJrn.log" }, { "MailPath", Dir + "mail/" },
				{ "UnsentQueuePath", Dir + "unsent/" }, { "AttachmentPath", Dir + "attachments/" },
				{ "UserListFile", Dir + "userlist.dat" }, { "JournaledMailListFile", Dir + "journaled.dat" },
				{ "CorruptedMailListFile", Dir + "corrupted.dat" }, { "TrashUserListFile", Dir + "trash.dat" },
				{ "JournalInternalOnly", "true" }, { "MaxRestartCount", "3" },
			};
			foreach (string setting in pSettings)
			{
				string[] pair = setting.Split(new char[] { '=' }, 2);
				settings[pair[0]] = pair[1];
			}
			var text = new StringBuilder("[GroupWiseJournaling]\n");
			foreach (var pair in settings)
				text.Append(pair.Key + "=" + pair.Value + "\n");
			File.WriteAllText(Ini, text.ToString());
		}

		public static string Ini { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GwJrn.ini"); } }

		/// <summary>
		/// Changes one setting of the settings file, as the configuration program would.
		/// </summary>
		public void Set(string pKey, string pValue)
		{
			new EvraRex.IniFile(Ini).IniWriteValue("GroupWiseJournaling", pKey, pValue);
		}

		public string Log { get { return File.Exists(Dir + "GwJrn.log") ? File.ReadAllText(Dir + "GwJrn.log") : ""; } }

		/// <summary>
		/// Makes the domain on disk with one post office PO1 and the given users.
		/// </summary>
		public void MakeDomain(params string[] pUsers)
		{
			Directory.CreateDirectory(Domain + "/PO1");
			File.WriteAllText(Domain + "/wpdomain.db", "");
			File.WriteAllText(Domain + "/PO1/wphost.db", "");
			foreach (string user in pUsers)
				Directory.CreateDirectory(Domain + "/PO1/" + user);
		}

		/// <summary>
		/// Writes a mailbox item with the given headers and body; a later item gets a later time.
		/// </summary>
		public string AddItem(string pUserFolder, string pName, string pHeaders, string pBody, int pMinutesAgo)
		{
			string file = Domain + "/PO1/" + pUserFolder + "/" + pName + ".eml";
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllText(file, pHeaders.Trim().Replace("\r\n", "\n") + "\n\n" + pBody + "\n");
			File.SetLastWriteTime(file, DateTime.Now.AddMinutes(-pMinutesAgo));
			return file;
		}

		/// <summary>
		/// Starts a program of bin/ under Mono in this folder, as its start command does.
		/// </summary>
		public Process Start(string pProgram, bool pRedirectOutput)
		{
			var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pProgram) + "\"");
			info.WorkingDirectory = Dir;
			info.UseShellExecute = false;
			info.RedirectStandardOutput = pRedirectOutput;
			info.EnvironmentVariables["GROUPWISE_DOMAIN"] = Domain;
			return Process.Start(info);
		}

		/// <summary>
		/// Runs a program of bin/ under Mono in this folder and returns its exit code.
		/// </summary>
		public int Run(string pProgram)
		{
			using (Process process = Start(pProgram, true))
			{
				process.StandardOutput.ReadToEnd();
				process.WaitForExit();
				return process.ExitCode;
			}
		}

		public void Dispose()
		{
			Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
			try { Directory.Delete(Dir, true); } catch (IOException) { }
		}
	}

	/// <summary>
	/// A loopback SMTP server on port 25 that keeps every mail it is given.
	/// </summary>
	public class SmtpSink : IDisposable
	{
		private readonly TcpListener myListener = new TcpListener(IPAddress.Loopback, 25);
		public readonly List<string> Envelopes = new List<string>();
		public readonly List<MimeMessage> Mails = new List<MimeMessage>();

		public SmtpSink()
		{
			myListener.Start();
			new Thread(serve) { IsBackground = true }.Start();
		}

		private void serve()
		{
			try
			{
				while (true)
				{
					using (TcpClient client = myListener.AcceptTcpClient())
						talk(client.GetStream());
				}
			}
			catch (Exception) { }
		}

		private void talk(NetworkStream pStream)
		{
			var reader = new StreamReader(pStream, Encoding.UTF8);
			var writer = new StreamWriter(pStream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
			writer.WriteLine("220 sink");
			string line, envelope = "";
			while ((line = reader.ReadLine()) != null)
			{
				string verb = line.Length >= 4 ? line.Substring(0, 4).ToUpperInvariant() : line;
				if (verb == "QUIT") { writer.WriteLine("221 bye"); return; }
				if (verb == "MAIL" || verb == "RCPT") envelope += line + "\n";
				if (verb != "DATA") { writer.WriteLine("250 ok"); continue; }
				writer.WriteLine("354 go on");
				var data = new StringBuilder();
				while ((line = reader.ReadLine()) != null && line != ".")
					data.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
				lock (Mails)
				{
					Envelopes.Add(envelope);
					Mails.Add(MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(data.ToString()))));
				}
				envelope = "";
				writer.WriteLine("250 queued");
			}
		}

		public void Dispose()
		{
			myListener.Stop();
		}
	}
}
