/*
 * Remembers, up to a fixed limit, the common message IDs already written out for journaling,
 * mapping each one to the EML path that holds it. Lookups go through the hashtable, while the
 * queue keeps arrival order so that the oldest IDs are forgotten first. The object saves itself to
 * a configured file with binary serialization and is reloaded at startup.
 */
using System;
using System.Collections;

namespace EvraRex
{
    [Serializable]
    public class JournaledMailList
    {
        /// <summary>
        /// At this count the oldest tenth, 50000 / 10 = 5000 IDs, is removed before the next ID is
        /// added, leaving 45001.
        /// </summary>
        private const int MAX_QUEUE_SIZE = 50000;

        private static Logger logger = new Logger("JournaledMailList");

        private Queue myQueue;
        private Hashtable myProcessedMails;

        public JournaledMailList()
        {
            myQueue = new Queue(MAX_QUEUE_SIZE);
            myProcessedMails = new Hashtable(MAX_QUEUE_SIZE);
        }

        /// <summary>
        /// add the message id to the list, unless it already exists
        /// </summary>
        public void addMsgID(string pMsgId, string pFilename)
        {
            // Returning early on a known ID keeps the path recorded first and stops the queue from
            // holding duplicates, which the eviction loop relies on.
            if (myProcessedMails.Contains(pMsgId))
                return;

            if (myQueue.Count >= MAX_QUEUE_SIZE)
            {
                int dequeueCount = MAX_QUEUE_SIZE / 10;
                for (int i = 0; i < dequeueCount; i++)
                {
                    string oldestID = (string)myQueue.Dequeue();
                    myProcessedMails.Remove(oldestID);
                }
                logger.info("Dequeued " + dequeueCount + " items");
            }

            myQueue.Enqueue(pMsgId);
            myProcessedMails.Add(pMsgId, pFilename);
            return;
        }

        public bool isProcessed(string pMsgId)
        {
            return myProcessedMails.Contains(pMsgId);
        }

        public static JournaledMailList loadDefaultMailList()
        {
            try
            {
                // An absent or unreadable file gives a fresh empty list rather than an exception.
                if (System.IO.File.Exists(GlobalConfig.getJournaledMailListFile()))
                {
                    return (JournaledMailList)Serializer.readFromSerializedFile(GlobalConfig.getJournaledMailListFile());
                }
            }
            catch
            {
                //nothing
            }

            return new JournaledMailList();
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
            serialize(GlobalConfig.getJournaledMailListFile());
        }
    }
}
