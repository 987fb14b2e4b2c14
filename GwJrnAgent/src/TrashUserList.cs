/*
 * Keeps the persisted set of login names whose trash has already been read once, so later runs
 * read only trash added since the last journal time. Only the keys matter: each name is stored
 * with an empty string, and addUser ignores names already present. Loading falls back to an empty
 * set when the file is missing or unreadable.
 */
using System;
using System.Collections;

namespace EvraRex
{
    [Serializable]
    public class TrashUserList
    {
        private static Logger logger = new Logger("TrashUserList");

        private Hashtable myTrashUsers = new Hashtable();

        public TrashUserList() { }

        public void addUser(string pUser)
        {
            if (!myTrashUsers.Contains(pUser))
            {
                myTrashUsers.Add(pUser, "");
            }
        }

        public bool contains(string pUser)
        {
            return myTrashUsers.Contains(pUser);
        }

        public static TrashUserList loadDefaultTrashUserList()
        {
            try
            {
                if (System.IO.File.Exists(GlobalConfig.getTrashUserListFile()))
                {
                    return (TrashUserList)Serializer.readFromSerializedFile(GlobalConfig.getTrashUserListFile());
                }
            }
            catch
            {
                //nothing
            }

            return new TrashUserList();
        }

        public void serialize()
        {
            serialize(GlobalConfig.getTrashUserListFile());
        }

        public void serialize(string pFilename)
        {
            Serializer.writeSerializedObjToFile(
                Serializer.serializeBinary(this), pFilename
                );
            return;
        }
    }
}
