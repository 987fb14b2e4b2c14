using System;
  using System.Collections.Generic;
  using System.Collections;
  using System.IO;
  using AdminTypeLibrary;           // Used in loadAllUsers()

  namespace EvraRex
  {
    /// <summary>
    /// This one loads users. Has access to the old (stored) user list and generates a new
    /// list of updated users. For each updated user, last journal time is set as the old
    /// user's
    /// </summary>
    public class UserListLoader
    {

      public const int RET_CODE_NO_CHANGES = 0;  // If no updates to the userlist were made

      public const int RET_CODE_UPDATED = 1;     // If the userlist was updated

      public const int RET_CODE_DOMAIN_PATH_NOT_DEFINED = -1;  // Ret code if domain path was not defined

      public const int RET_CODE_DOMAIN_PATH_NOT_EXIST = -2;    // Ret code if path doesn't exist

      public const int RET_CODE_DOMAIN_PATH_NO_ACCESS = -3;    // Ret code if no access rights to domain

      public const int RET_CODE_POSTOFFICE_ERROR = -4;         // Ret code if error in postoffice directory

      private UserList myUserList;

      private UserList myOldUserList;

      private static Logger logger = new Logger("UserListLoader");

      public int ReturnCode = 0;                     // RetCode from loadAllUsers()

      /// <summary>
      /// NEW 2005-08-16:
      /// Static method called from JObj.addUser().
      /// If user cannot be loaded, old user list is used
      /// Should return a UserListLoader.RET_CODE_DOMAIN_... if admin rights cannot be used
      /// </summary>
      public static int updateUserList()
      {
        UserListLoader ullNew = new UserListLoader();

        if (ullNew.ReturnCode == RET_CODE_UPDATED) // Serialize..
        {
          ullNew.serializeUserList();
        }
        return ullNew.ReturnCode;
      }

      /// <summary>
      /// Constructor. myOldUserList is read from a serialized file,
      /// myUserList is read from the Postoffice folders of the domain
      /// </summary>
      public UserListLoader()
      {
        myUserList = new UserList();

        if (File.Exists(GlobalConfig.getUserListFile()))
        {
          myOldUserList = (UserList) Serializer.readFromSerializedFile(GlobalConfig.getUserListFile());
        }
        else
        {
          myOldUserList = new UserList(); // The called method must check for empty user list
        }

        if ((ReturnCode = loadAllUsers(GlobalConfig.getDomainPathValue())) == RET_CODE_NO_CHANGES)
        {
          ReturnCode = mergeUserLists();
        }
      }

      /// <summary>
      /// Constructor takes a UserList as argument, no configuration reading is done.
      /// For testing
      /// </summary>
      /// <param name="userlist"></param>
      public UserListLoader(UserList userlist)
      {
        myUserList = userlist;
      }

      /// <summary>
      /// Serialize the stored (new) userlist
      /// </summary>
      public void serializeUserList()
      {
        Serializer.writeSerializedObjToFile(Serializer.serializeBinary(myUserList), GlobalConfig.getUserListFile());
      }

      /// <summary>
      /// This method merges the old userlist and the updated userlist.
      /// A user that is in the updated list but not the old one generates a RET_CODE_UPDATED
      /// and an entry is logged in the monitor window
      /// A user that is present in the stored userlist but not in the new generates an entry
      /// in the monitor window and a RET_CODE_UPDATED is returned
      /// </summary>
      /// <returns>RET_CODE_NO_CHANGES or RET_CODE_UPDATED</returns>
      private int mergeUserLists ()    // Called from constructor
      {
        Hashtable oldUsers = myOldUserList.getUsers();

        if ((oldUsers == null) || (oldUsers.Count == 0))
        {
          return RET_CODE_UPDATED;
        }

        ICollection oldNames = oldUsers.Keys;
        Hashtable newUsers = myUserList.getUsers();
        ArrayList newNames = new ArrayList(newUsers.Keys);
        ArrayList removedUsers = new ArrayList();

        if (GlobalConfig.isAutoRemoveUser())
        {
          foreach (String s in oldNames)
          {
            if (newUsers.Contains(s))
            {
              User oldUser = (User)oldUsers[s];
              User newUser = (User)newUsers[s];

              newUser.setLastJournalTime(oldUser.getLastJournalTime());
              myUserList.setUser(s, newUser);

              newNames.Remove(s);
            }
            else
            {
              removedUsers.Add(s);
            }
          }
        }
        else
        {
          foreach (String s in oldNames)
          {
            User oldUser = (User)oldUsers[s];

            if (newUsers.Contains(s))
            {
              User newUser = (User)newUsers[s];

              newUser.setLastJournalTime(oldUser.getLastJournalTime());
              myUserList.setUser(s, newUser);

              newNames.Remove(s);
            }
            else
            {
              myUserList.setUser(s, oldUser);
            }
          }
        }

        int retVal = RET_CODE_NO_CHANGES;

        if (removedUsers.Count > 0)
        {
          String msg = "\r\nRemoved " + removedUsers.Count + " users:\r\n";

          foreach (String name in removedUsers)
          {
            msg += name + "\r\n";
          }

          retVal = RET_CODE_UPDATED;
          logger.info(msg);
        }

        if (newNames.Count > 0)   // NEW 2005-11-16
        {
          String msg = "\r\nAdded " + newNames.Count + " users:\r\n";

          foreach (String name in newNames)
          {
            msg += name + "\r\n";
          }

          retVal = RET_CODE_UPDATED;
          logger.info(msg);
        }
        return retVal;
      }

      /// <summary>
      /// This one loads all the users from a specific domain (defined in .ini file). If the domain path
      /// was not set or cannot be accessed, an error code is returned
      /// </summary>
      /// <param name="domainPath">Obtained from ini file</param>
      /// <returns>See return code constants at top of this file</returns>
      private int loadAllUsers(String domainPath)
      {
        if ((domainPath == null) || (domainPath.Length == 0))
        {
          logger.error("No Domain path is defined");
          return RET_CODE_DOMAIN_PATH_NOT_DEFINED;
        }

        if (!Directory.Exists(domainPath))
        {
          logger.error("Domain path " + domainPath + " does not exist");
          return RET_CODE_DOMAIN_PATH_NOT_EXIST;
        }

        // If client has GW 6.5 installed, you need installclient.exe -w gadmin to regsrvc.dll
        //regsvc -d     GWAdmin.dll not registered
        //regsvc -r     GWAdmin.dll registered
        SystemClass myConnection = new SystemClass();

        try
        {
          myConnection.Connect(domainPath);  // Here we can see if another admin is using the domain
        }
        catch
        {
          String msg = "Cannot access '" + domainPath + "'. Please make sure that the \n"
                       + "domain path is correct, and you are logged in with administrative rights.";

          logger.error(msg);
          return RET_CODE_DOMAIN_PATH_NO_ACCESS;
        }

        Domain domain = myConnection.ConnectedDomain;

        if (domain != null)
        {
          myUserList.setDomain(domain.Name);
        }

        if (domain != null)
        {
          //The postoffices container.
          PostOffices localPO = domain.PostOffices;

          //Create an iterator to step throught all postoffices in the domain
          PostOfficesIterator positerator = localPO.CreateIterator();

          //Get the first postoffice
          PostOffice onepo = (PostOffice)positerator.Next();

          // Step through all postoffices..
          try
          {
            while (onepo != null)
            {
              logger.info("Stepping through post office " + onepo.Name);
              myUserList.addPostOffice(onepo.Name);

              // Create an iterator to step through all the users in the post office
              UsersIterator useriterator = onepo.Users.CreateIterator();

              // Get the first user
              AdminTypeLibrary.User user = (AdminTypeLibrary.User)useriterator.Next();

              //loop until the user is null.
              while (user != null)
              {
                logger.info("Stepping through user " + user.Name);

                if (!myUserList.contains(user.Name))       // NEW 2005-11-16
                {
                  logger.info("Adding user " + user.Name);
                  myUserList.addUser(user.Name, new User(user.Name, user.GivenName + " " + user.Surname, new DateTime(1970, 1, 1)));
                }

                //Get the next user
                user = (AdminTypeLibrary.User)useriterator.Next();
              }

              //Get the next postoffice
              onepo = (PostOffice)positerator.Next();
            }
          }
          catch
          {
            logger.error("Error when accessing post office database");
            return RET_CODE_POSTOFFICE_ERROR;
          }
        }
        return RET_CODE_NO_CHANGES;
      }
    }
  }
