/*
 * Turns a processed GroupWise message into an EML file named after its common message ID and
 * returns where the file was written. serializeMail makes sure the attachment and mail directories
 * exist. It takes the file name from MailCache, so the agent can later find the same file for BCC
 * merging, and it hands the writing to GwMimeMessage with the custom X-Gwa headers.
 */
using System;
using System.IO;

namespace EvraRex
{
    /// <summary>
    /// Summary description for MailSerializer.
    /// </summary>
    public class MailSerializer : Serializer
    {
        /// <summary>
        /// Passed on to each GwMimeMessage built here.
        /// </summary>
        private UserList myUserList;

        private static Logger logger = new Logger("MailSerializer");

        public MailSerializer(UserList pUserList)
        {
            myUserList = pUserList;
        }

        public string serializeMail(GwMessageProcessor gwmsgproc, string pCommonMsgId)
        {
            //check the common msg id
            if (pCommonMsgId == null || pCommonMsgId.Length == 0)
                return null;

            //check if the attachment directory exists
            if (!System.IO.Directory.Exists(GlobalConfig.getAttachmentPath()))
            {
                System.IO.DirectoryInfo myAttachmentDir = System.IO.Directory.CreateDirectory(GlobalConfig.getAttachmentPath());

                // The result of CreateDirectory is checked only for logging; the method carries on
                // either way.
                if (myAttachmentDir.Exists)
                {
                    logger.info(myAttachmentDir.FullName + " is created successfully");
                }
                else
                {
                    logger.info("Cannot create " + myAttachmentDir.FullName);
                }
            }

            string dest = "";

            try
            {
                logger.info("Getting full mail path...");
                dest = this.getFullMailPath(pCommonMsgId);

                logger.info("Creating GwMimeMessage...");
                GwMimeMessage myMessage = new GwMimeMessage(gwmsgproc, myUserList, new CustomMimeHeaders());

                if (!Directory.Exists(GlobalConfig.getMailPath()))
                {
                    Directory.CreateDirectory(GlobalConfig.getMailPath());
                    logger.info("Created directory " + GlobalConfig.getMailPath());
                }
                        

                logger.info("Writing mail to EML...");
                // The path comes from writeToEmlFile and is what the agent stores in the
                // journaled-mail list.
                return myMessage.writeToEmlFile(dest);
            }
            catch (Exception e)
            {
                // The error is logged with the target path and rethrown to the caller.
                logger.error("Error writing message \"" + pCommonMsgId + "\" to file \"" + dest + "\"");
                throw e;
            }
        }

        /// <summary>
        /// Get the default file name of the email (i.e. the absolute file path), without file extension.
        /// </summary>
        /// <returns></returns>
        public string getFullMailPath(string pCommonMsgId)
        {
            if (pCommonMsgId != null && pCommonMsgId.Length > 0)
            {
                return MailCache.getMailFilename(pCommonMsgId);
            }
            else
            {
                return null;
            }
        }
    }
}
