/*
 * Keeps mail messages as .eml files in two directories taken from GlobalConfig: a mail directory
 * and an unsent queue. A message id becomes a filename by cutting it to 100 characters, adding
 * .eml, then replacing each character outside letters, digits, underscore and dot with an
 * underscore. Lookups check the mail directory before the unsent queue.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

namespace EvraRex
{
    public class MailCache
    {
        public static Regex ILLEGAL_CHARS_REGEX = new Regex("[^a-zA-Z0-9_.]");
        private const String EML = ".eml";

        /// <summary>
        /// Creates both directories when missing, so the path helpers below point into existing
        /// folders.
        /// </summary>
        public MailCache()
        {
            if (Directory.Exists(GlobalConfig.getMailPath()) == false)
            {
                Directory.CreateDirectory(GlobalConfig.getMailPath());
            }
            if (Directory.Exists(GlobalConfig.getUnsentQueuePath()) == false)
            {
                Directory.CreateDirectory(GlobalConfig.getUnsentQueuePath());
            }
        }

        public bool hasMail(string pMsgId)
        {
            return File.Exists(getMailFilename(pMsgId)) || File.Exists(getUnsentMailFilename(pMsgId));
        }

        public static string getUnsentMailFilename(string pMsgId)
        {
            return GlobalConfig.getUnsentQueuePath() + getEmlFilename(pMsgId);
        }

        public static string getMailFilename(string pMsgId)
        {
            return GlobalConfig.getMailPath() + getEmlFilename(pMsgId);
        }

        public static string getEmlFilename(string pMsgId)
        {
            // The id is cut before the extension is added, so .eml is always kept. Example:
            // "a<b>@x" becomes "a_b__x.eml". Ids that share their first 100 characters, or differ
            // only in replaced characters, give the same name.
            return getSafeWindowsFilename((pMsgId.Length < 100 ? pMsgId : pMsgId.Substring(0, 100)) + EML);
        }

        public static string getSafeWindowsFilename(string pName)
        {
            return MailCache.ILLEGAL_CHARS_REGEX.Replace(pName, "_");
        }

        public string getCachedMailPath(string pMsgId)
        {
            // If a file exists in both places, the mail directory copy is returned.
            if (File.Exists(getMailFilename(pMsgId)))
            {
                return getMailFilename(pMsgId);
            } else if (File.Exists(getUnsentMailFilename(pMsgId)))
            {
                return getUnsentMailFilename(pMsgId);
            } else {
                return null;
            }
        }

        public String[] getUnsentMails()
        {
            // Returns full file paths of every file in the queue, not only .eml files, or an empty
            // array when the folder is absent.
            if (Directory.Exists(GlobalConfig.getUnsentQueuePath()))
            {
                return Directory.GetFiles(GlobalConfig.getUnsentQueuePath());
            } else
            {
                return new String[0];
            }
        }

        public String[] getCachedMails()
        {
            if (Directory.Exists(GlobalConfig.getMailPath()))
            {
                return Directory.GetFiles(GlobalConfig.getMailPath());
            }
            else
            {
                return new String[0];
            }
        }
    }
}
