/*
 * Keeps a bounded, serializable record of message IDs whose original message could not be loaded.
 * Each ID maps to the login name of the mailbox it came from. The queue holds the IDs in arrival
 * order and the hashtable answers lookups, and addMsgID keeps the two in step. The whole object is
 * saved to one configured file with binary serialization and reloaded from it.
 */
using System;
using System.Collections;
using System.IO;

namespace EvraRex
{
    [Serializable]
    public class CorruptedMailList
    {
        /// <summary>
        /// Capacity for both collections; once it is reached, addMsgID drops the oldest tenth (5000
        /// IDs) in one step.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 50000;

        private static Logger logger = new Logger("CorruptedMailList");

        private Queue myQueue;
        private Hashtable myCorruptedMails;

        public CorruptedMailList()
        {
            myQueue = new Queue(MAX_QUEUE_SIZE);
            myCorruptedMails = new Hashtable(MAX_QUEUE_SIZE);
        }

        /// <summary>
        /// add the message id to the list, unless it already exists
        /// </summary>
        public void addMsgID(string pMsgId, string pUser)
        {
            // A repeated ID is ignored, so the user recorded first stays and the queue never holds
            // the same ID twice.
            if (myCorruptedMails.Contains(pMsgId))
                return;

            if (myQueue.Count >= MAX_QUEUE_SIZE)
            {
                int dequeueCount = MAX_QUEUE_SIZE / 10;
                for (int i = 0; i < dequeueCount; i++)
                {
                    // Every queued ID also sits in the table, so removing the dequeued ID frees
                    // its entry: 50000 entries become 45000 before the new one is added.
                    string oldestID = (string)myQueue.Dequeue();
                    myCorruptedMails.Remove(oldestID);
                }
                logger.info("Dequeued " + dequeueCount + " items");
            }

            myQueue.Enqueue(pMsgId);
            myCorruptedMails.Add(pMsgId, pUser);
            return;
        }

        public bool isProcessed(string pMsgId)
        {
            return myCorruptedMails.Contains(pMsgId);
        }

        public static CorruptedMailList loadDefaultMailList()
        {
            // A missing file, or any failure while reading it, gives an empty list instead of an
            // error.
            try
            {
                if (File.Exists(GlobalConfig.getCorruptedMailListFile()))
                {
                    return (CorruptedMailList)Serializer.readFromSerializedFile(GlobalConfig.getCorruptedMailListFile());
                }
            }
            catch
            {
                //nothing
            }

            return new CorruptedMailList();
        }

        public void serialize(string pFilename)
        {
            Serializer.writeSerializedObjToFile(
                Serializer.serializeBinary(this), pFilename
                );
            return;
        }

        public void serialize()
        {
            serialize(GlobalConfig.getCorruptedMailListFile());
        }
    }
}
