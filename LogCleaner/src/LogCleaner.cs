/*
 * Runs one maintenance pass at startup: Main builds a LogCleaner, and its constructor does all the
 * work. It first mails the log file to a configured recipient over SMTP if forwarding is on, then
 * cleans the log files, then refreshes the user list. It ends by logging one info message that
 * describes the update's return code.
 */
using System;
using System.Net.Mail;

namespace EvraRex
{
	public class LogCleaner 
	{

		private static Logger logger = new Logger("LogCleaner");
		
		public LogCleaner() 
		{
			cleanLog();
		}
		
		private void cleanLog()
		{
			// Forwarding comes before Logger.cleanLogFiles so the current log is sent while it
			// still exists.
			if (GlobalConfig.isForwardLog()) 
			{
				doForwardLogFiles();
			}
			Logger.cleanLogFiles();
			// Only the returned code reaches this method, and it is matched against
			// UserListLoader's constants.
			int retCode = UserListLoader.updateUserList();
			switch (retCode)
			{
				case UserListLoader.RET_CODE_DOMAIN_PATH_NOT_DEFINED :
					logger.info("Domain path is not defined.  Please run the\r\nconfig program and setup the domain path.");
					break;
				case UserListLoader.RET_CODE_DOMAIN_PATH_NOT_EXIST :
					logger.info("Domain path does not exist.");
					break;
				case UserListLoader.RET_CODE_DOMAIN_PATH_NO_ACCESS :
					logger.info("Cannot access the domain path. Please make sure that\r\nyou are logged in with administrative rights.");
					break;
				case UserListLoader.RET_CODE_POSTOFFICE_ERROR :
					logger.info("Post office error.");
					break;
				case UserListLoader.RET_CODE_UPDATED :
					logger.info("User list is updated successfully.");
					break;
				case UserListLoader.RET_CODE_NO_CHANGES :
					logger.info("No changes found in user list.");
					break;
				// Any other code lands here, so new return codes from updateUserList need their
				// own case.
				default : 
					logger.info("Unknown error.");
					break;
			}
			
		}
		
		private static void doForwardLogFiles()
		{
			try
			{
				String rcpt = GlobalConfig.getLogRcptValue();
				String smtp = GlobalConfig.getLogSmtpValue();
				String sender = GlobalConfig.getLogSenderValue();
				// A missing or empty recipient or server logs an error and returns before any
				// message or attachment is created.
				if (rcpt == null || rcpt.Length == 0)
				{
					logger.error("No recipient specified for log files");
					return;
				}
				if (smtp == null || smtp.Length == 0)
				{
					logger.error("No outgoing SMTP server specified for log files");
					return;
				}
				String subject = "PnC4Gw log file for " + DateTime.Now.ToString();
				// Disposing the mail closes the attached log file, which is deleted next.
				using (System.Net.Mail.MailMessage msg = new System.Net.Mail.MailMessage(sender, rcpt, subject, ""))
				{
					System.Net.Mail.Attachment attach = new Attachment(GlobalConfig.getLogFile());
					msg.Attachments.Add(attach);
					System.Net.Mail.SmtpClient smtpServer = new System.Net.Mail.SmtpClient(smtp);
					smtpServer.Send(msg);
				}
			}
			catch (Exception e)
			{
				// Catching every exception here lets cleanLog continue with cleanup and the
				// user-list update even when mailing fails.
				logger.error("An unexpected error occurred", e);
			}
		}
		
		[STAThread]
		private static void  Main()
		{
			new LogCleaner();
		}
	
	}
}
