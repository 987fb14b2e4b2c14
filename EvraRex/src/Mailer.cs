using System;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace EvraRex
{
	/// <summary>
	/// Sends a CDO message in one SMTP session on the configured host, port 25.
	/// </summary>
	public class Mailer
	{
		private static Logger logger = new Logger("Mailer");

		/// <summary>
		/// True when the server accepts the data; a refusal or an error is logged and gives false.
		/// </summary>
		public bool sendmail(string pFrom, string pTo, CDO.IMessage pMsg)
		{
			string host = GlobalConfig.getSmtpHostValue();
			try
			{
				string text = pMsg.GetStream().ReadText((int)ADODB.StreamReadEnum.adReadAll);
				using (TcpClient client = new TcpClient(host, 25))
				{
					NetworkStream stream = client.GetStream();
					StreamReader reader = new StreamReader(stream, Encoding.ASCII);
					StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false));
					writer.NewLine = "\r\n";

					reply(reader, '2');
					command(writer, reader, "HELO " + System.Net.Dns.GetHostName(), '2');
					command(writer, reader, "MAIL FROM:<" + pFrom + ">", '2');
					command(writer, reader, "RCPT TO:<" + pTo + ">", '2');
					command(writer, reader, "DATA", '3');
					foreach (string line in text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n'))
					{
						writer.WriteLine(line.StartsWith(".") ? "." + line : line);
					}
					command(writer, reader, ".", '2');
					command(writer, reader, "QUIT", '2');
				}
				return true;
			}
			catch (Exception e)
			{
				logger.error("Cannot send mail to " + pTo + " via " + host, e);
				return false;
			}
		}

		private static void command(StreamWriter pWriter, StreamReader pReader, string pLine, char pExpected)
		{
			pWriter.WriteLine(pLine);
			pWriter.Flush();
			reply(pReader, pExpected);
		}

		/// <summary>
		/// Reads a reply, with its continuation lines, and throws unless its code starts with
		/// pExpected.
		/// </summary>
		private static void reply(StreamReader pReader, char pExpected)
		{
			string line;
			do
			{
				line = pReader.ReadLine();
				if (line == null || line.Length < 3 || line[0] != pExpected)
					throw new IOException("SMTP server replied: " + line);
			} while (line.Length > 3 && line[3] == '-');
		}
	}
}
