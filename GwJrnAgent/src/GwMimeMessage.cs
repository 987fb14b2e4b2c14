using System;
using System.Collections;
using GroupwareTypeLibrary;
using System.Text.RegularExpressions;
using System.IO;
using ADODB;

using CDO;

namespace EvraRex
{
	[Serializable()]
	public class GwMimeMessage
	{
        private static Logger logger = new Logger("GwMimeMessage");
        public System.Collections.ArrayList[] Recipients;
        private UserList myUserList;

		public SortedList AttachmentList;
		private MimeHeaders myMimeHeaders;
		public CDO.MessageClass myMsg;

		public GwMimeMessage(string pUrl) : this(pUrl, null)
		{
		}

		/// <summary>
		/// Recipients stays null for messages built this way.
		/// </summary>
		public GwMimeMessage(string pUrl, UserList pUserList)
		{
			deserializeMail(pUrl);
			myUserList = pUserList;
			myMimeHeaders = new CustomMimeHeaders();
		}

        private void deserializeMail(string pUrl)
        {
            myMsg = new CDO.MessageClass();
            ADODB.Stream stream = null;
            try
            {
                stream = new ADODB.Stream();
                // The stream is opened empty, loaded from the file, then bound to the message
                // through "_Stream". An error is logged and thrown on, so that no caller goes on
                // with an empty message.
                stream.Open(System.Reflection.Missing.Value, ADODB.ConnectModeEnum.adModeUnknown, ADODB.StreamOpenOptionsEnum.adOpenStreamUnspecified, "", "");
                stream.LoadFromFile(pUrl);
                stream.Flush();

                myMsg.DataSource.OpenObject(stream, "_Stream");
                myMsg.DataSource.Save();
            }
            catch ( Exception e )
            {
                logger.error("Error reading eml file from disk", e);
                throw;
            }

        }

        /// <summary>
        /// Builds the journal copy: From and To are the journal addresses, while the From header
        /// field carries the original sender.
        /// </summary>
        public GwMimeMessage(GwMessageProcessor gwmsgproc, UserList pUserList, MimeHeaders pHeaders )
		{
            myMsg = new CDO.MessageClass();

			// Imposto il mittente della mail attacchè il jornal
			myMsg.From = GlobalConfig.getJrnFromAddress();

			// Imposto come destinatario della mail il journal center
            myMsg.To = GlobalConfig.getJournalAddressValue();

            myMimeHeaders = pHeaders;
            myUserList = pUserList;

			// Imposto la percorso in cui andare a cercare gli allegati
            string attachpath = GlobalConfig.getAttachmentPath();

			// Imposto l'oggetto
			myMsg.Subject = gwmsgproc.getSubject();

			// Imposto il corpo in plain text
			myMsg.TextBody = gwmsgproc.getBodyText();

			// Ricavo la mail del mittente
            String fromEmail = gwmsgproc.getSenderEmail();
            logger.info("Checking FROM address (" + fromEmail + ") ...");

            // Internal groupware addresses are turned into SMTP form before the From line is
            // built.
            bool isInternal = myUserList.isInternalAddress( fromEmail );
            if (isInternal)
            {
                logger.info("Converting FROM address to SMPT format...");
                fromEmail = myUserList.convertToSmtpEmail(fromEmail);
            }

            logger.info("Creating FROM text...");
            String displayName = gwmsgproc.getSenderDisplayName();
            // Display name "A B" and address x give "\"A B\" <x>". A null or empty name gives just
            // "<x>".
            String auxName = displayName != null && displayName.Length > 0 ? "\"" + gwmsgproc.getSenderDisplayName() + "\" " : "";
            String frmAddr = auxName + "<" + fromEmail + ">";

            // Imposto il campo FROM (deve avere la struttura: "Nome Cognome" <indirizzo@mail.it>)
            myMsg.Fields[myMimeHeaders.getFrom()].Value = frmAddr;
            myMsg.Fields.Update();

            myMsg.Fields[myMimeHeaders.getDate()].Value = gwmsgproc.getCreationDate(); // Cattura la data di creazione del messaggio
            myMsg.Fields.Update();

            String commonMessageId = gwmsgproc.getCommonMessageId();
            // The Message-ID header is set only when the groupware message supplies a non-empty
            // id.
            if (commonMessageId != null && commonMessageId.Length > 0)
            {
                myMsg.Fields[myMimeHeaders.getMessageID()].Value = commonMessageId;
                myMsg.Fields.Update();
            }
            myMsg.Fields.Update();
			
            // array di stringhe per la memorizzazione dei destinatari
            Recipients = new System.Collections.ArrayList[3];
            Recipients[0] = new ArrayList();
            Recipients[1] = new ArrayList();
            Recipients[2] = new ArrayList();


            // Imposto i destinatari TO, CC, BCC
			GroupwareTypeLibrary.Recipients recipients = gwmsgproc.getRecipients();
			if (recipients != null)
			{
				// Groupware collections are 1-based, so the loop runs from 1 to Count inclusive.
				for (int i = 1; i <= recipients.Count; i++)
				{
					GroupwareTypeLibrary.Recipient rcpt = gwmsgproc.getRecipient(recipients, i);
					if (rcpt == null)
                        logger.error("Cannot get recipient " + i + " on message " + commonMessageId);
					else
					{
						// Target types other than To, CC and BCC are ignored.
						switch ((DIGWRecipient_TargetType)rcpt.TargetType)
						{
							case DIGWRecipient_TargetType.cdoTo:
								this.addTo(rcpt);
								break;
							case DIGWRecipient_TargetType.cdoCC:
								this.addCc(rcpt);
								break;
							case DIGWRecipient_TargetType.cdoBCC:
								this.addBcc(rcpt);
								break;
						}
					}
				}
			} 
			else
			{
                logger.error("Cannot get expanded recipients on message " + commonMessageId);
			}

			// Imposto gli allegati
			AttachmentList = new SortedList(); 
			GroupwareTypeLibrary.Attachments atts = gwmsgproc.getAttachments();
			if (atts != null && atts.Count > 0)
			{
				for (int i = 1; i <= atts.Count; i++)
				{
					int atCounter = 0;
					GroupwareTypeLibrary.Attachment att = gwmsgproc.getAttachment(atts, i); // Ciclo sugli attachment
					if (att == null)
						logger.error("Error retrieving attachment " + i + " for message " + commonMessageId);
					else
					{
						// The probe starts at attachpath + "0" and climbs until the name is
						// unused. If "0" and "1" exist, this attachment is saved as attachpath +
						// "2".
						string myatt = attachpath + atCounter;
						while (System.IO.File.Exists(myatt))
						{
							atCounter+=1;
							myatt = attachpath + atCounter;
						}

                        string fname = null;
                        try
                        {
                            fname = att.DisplayName;
                        }
                        catch (Exception e)
                        {
                            logger.error("Error getting attachment filename", e);
                            fname = null;
                        }
                        // If no display name is available, the name becomes "ATT" plus the
                        // counter, e.g. "ATT2".
                        if (fname == null || fname.Length == 0)
                            fname = "ATT" + atCounter;

                        // gestione mail embedded
                        if (att.ObjType == AttachmentTypeConstants.attachTypeMsg)
                        {
                            // Analizzo il tipo di messaggio associato all'allegato:
                            // - se il messaggio è una mail tradizionale, allora inseriamo l'eml del messaggio come allegato. 
                            // - se il messaggio è tipo document reference, allora inseriamo il file dereferenziato

                            // Leggo il messaggio associato all'allegato
                            GroupwareTypeLibrary.Message ggMsg = null;
                            try
                            {
                                ggMsg = att.Message;
                            }
                            catch (Exception e)
                            {
                                logger.error("Error loading Message object from Attachment", e);
                                ggMsg = null;
                            }

                            if (ggMsg != null)
                            {
                                
                                // Test to check if the attached message is a Document Reference
                                if (ggMsg.ClassName.Equals("GW.MESSAGE.DOCUMENTREFERENCE"))
                                {
                                    logger.warn("Found message with attachment of type DocumentReference");
                                    try
                                    {
                                        DocumentReference5 docRef = (DocumentReference5) ggMsg;
                                        DocumentVersion version = docRef.DocumentVersion;
                                        version.CopyOut(myatt);
                                    }
                                    catch( Exception e )
                                    {
                                        logger.error("Cannot save DocumentReference attachment to " + fname, e);
                                        // The continue skips the list entry, so a reference that
                                        // cannot be copied leaves no attachment.
                                        continue;
                                    }
                                }
                                else
                                {
                                    logger.info("Processing mail attachment");
                                    // For embedded mails, a name derived from the subject replaces
                                    // the attachment's display name.
                                    fname = MailCache.getEmlFilename(ggMsg.Subject.PlainText); // Imposto un nome valido per il file temporaneo

                                    GwMessageProcessor mainMsgProc = new GwMessageProcessor(ggMsg, myUserList);        // Creo un message processor per leggere il messaggio allegato
                                    // The assignment runs only when isInternetMail is true. It
                                    // replaces att with the inner message's MIME attachment, which
                                    // is then saved as it is.
                                    if(mainMsgProc.isInternetMail() && 
                                        (att=mainMsgProc.getMimeAtt())!=null)
                                    {
                                        logger.info("Attachment is an internet mail");
                                        att.Save(myatt);
                                    }
                                    else
                                    {
                                        logger.info("Attachment is a normal mail");
                                        GwMimeMessage mainMsg = new GwMimeMessage(mainMsgProc, myUserList, new StandardMimeHeaders());  // Creo un MimeMessage partendo dal message processor
                                        // The returned path may have ".eml" appended, so myatt
                                        // takes it and the list key matches the file actually
                                        // written.
                                        myatt = mainMsg.writeToEmlFile(myatt);                                 // Salvo il MimeMessage su disco in formato eml
                                        mainMsg.deleteAllAttachments();                                                 // Cancello gli allegati del messaggio principale
                                    }

                                    // Cancello il messaggio temporaneo creato per leggere il messaggio a cui era associato l'allegato
                                    mainMsgProc.destroy();
                                    mainMsgProc = null;
                                }
                            }
                        }
                        else // Allegati di tipo file
                        {
                            logger.info("Downloading file attachment to " + myatt + " (" + fname + ")" );
							try
							{
								att.Save(myatt);
                                logger.info("Saved file attachment");
							}
							catch
							{
                                logger.error("Cannot save attachment");
								continue;
							}
                        }

                        fname = MailCache.getSafeWindowsFilename(fname);
						// SortedList.Add throws on a duplicate key, so an old entry for the same
						// temp path is removed first and the newest display name wins.
						if (AttachmentList.ContainsKey(myatt))
							AttachmentList.Remove(myatt);
                        // The key is the temp file path and the value is the display name that
                        // writeToEmlFile later uses as the file name.
                        AttachmentList.Add(myatt, fname);
					}
					
				}
			}
		}

		public bool merge(GwMimeMessage pOther)
		{
            // Index 2 of the header names is the BCC field, matching the 0=TO, 1=CC, 2=BCC
            // mapping.
            String bcc = (String)pOther.myMsg.Fields[myMimeHeaders.getRecipients()[2]].Value;
            if (bcc == null || bcc.Length == 0)
                return false;

            // Commas and semicolons are both accepted as separators between BCC entries, but not
            // inside a quoted display name such as "Cole, Cat".
            String seps = "[,;](?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)";
            String[] recps = Regex.Split(bcc, seps);
            bool ret = false;

            if (recps != null && recps.Length > 0)
            {
                for (int i = 0; i < recps.Length; i++)
                {
                    GwAddress addr = new GwAddress(recps[i]);
                    String name = addr.getDisplayName();
                    String email = addr.getEmail();
                    // ret is overwritten on every pass, so the method returns the result for the
                    // last address only.
                    ret = addBcc(email, name);
                    if (ret)
                    {
                        logger.info("Added " + email + " to BCC field");
                    }
                }
            }

            return ret;
		}

		public bool addTo(GroupwareTypeLibrary.Recipient pRcpt)
		{
            // 0 = to
            return addRcpt(pRcpt, 0);
		}

		public bool addCc(GroupwareTypeLibrary.Recipient pRcpt)
		{
            // 1 = cc
            return addRcpt(pRcpt, 1);
		}

		public bool addBcc(GroupwareTypeLibrary.Recipient pRcpt)
		{
            // 2 = bcc
            return addRcpt(pRcpt, 2);
		}

		public bool addBcc(string pEmail, string pDisplayName)
		{
			return addRcpt(pEmail, pDisplayName, 2);
		}

        private bool addRcpt(GroupwareTypeLibrary.Recipient pRcpt, int index)
        {
            return addRcpt(pRcpt.EMailAddress, pRcpt.DisplayName, index);
        }
		
        /// <param name="index">0=TO, 1=CC, 2=BCC</param>
        private bool addRcpt(string pEmail, string pDisplayName, int index)
		{
            // per non aggiungere l'indirizzo due volte!
            if (Recipients != null)
            {
                // Recipients holds the addresses exactly as passed in, before SMTP conversion, one
                // list per field, so a repeat counts only on an exact, case-sensitive match within
                // the same field.
                if (Recipients[index].Contains(pEmail))
                    return false;
                Recipients[index].Add(pEmail);
            }
            else
            {
                // Ricavo la lista degli indirizzi email dei destinatari della mail in base al tipo di destinatario (TO, CC, BCC)
                String email = (String)myMsg.Fields[myMimeHeaders.getRecipients()[index]].Value;

                // Verifico se la lista contiene già il recipient
                if (email != null)
                {
                    String pTmp = pEmail;
                    bool isInternal = myUserList.isInternalAddress(pTmp);
                    if (isInternal)
                    {
                        pTmp = myUserList.convertToSmtpEmail(pTmp);
                    }

                    // The address is escaped so its dots match literally, and it matches only a
                    // whole address in angle brackets, as createRcptLine writes it, ignoring case.
                    Regex r = new Regex("<" + Regex.Escape(pTmp) + ">", RegexOptions.IgnoreCase);
                    if (r.IsMatch(email))
                    {
                        return false;
                    }
                }
            }

            // Imposto con il recipient, il campo appropriato dell'oggetto CDO Message
			String fieldName = myMimeHeaders.getRecipients()[index];
			myMsg.Fields[fieldName].Value = createRcptLine(pEmail, pDisplayName, (String)myMsg.Fields[fieldName].Value);
			myMsg.Fields.Update();
			return true;
		}

        private String createRcptLine(string pEmail, string pDisplayName, string addrLine)
        {
            // Aggiungo destinatario alla lista dei recipient CDO
            if (addrLine != null && addrLine.Length > 0)
            {
                // New recipients are appended to the existing field value, separated by ", ".
                addrLine += ", ";
            }

            String pTmp = pEmail;
            bool isInternal = myUserList.isInternalAddress(pEmail);
            if (isInternal)
            {
                pTmp = myUserList.convertToSmtpEmail(pEmail);
            }

            // A display name holding a separator, e.g. "Cole, Cat", is quoted so that it stays one
            // address; others are written unquoted. A null name yields " <address>".
            if (pDisplayName != null && pDisplayName.IndexOfAny(new char[] { ',', ';' }) >= 0)
                pDisplayName = "\"" + pDisplayName + "\"";
            addrLine += pDisplayName + " <" + pTmp + ">";

            return addrLine;
        }

		public string writeToEmlFile(string fname)
		{
			System.Collections.ArrayList attachList = new ArrayList();
			// Riferisco gli allegati al messaggio
			if (AttachmentList != null && AttachmentList.Count > 0)
			{
				IEnumerator myEnumerator = AttachmentList.GetKeyList().GetEnumerator();
				string attPath = GlobalConfig.getAttachmentPath();
				while (myEnumerator.MoveNext())
				{
					string key = (string)myEnumerator.Current;
					string attachNewPath = (string)AttachmentList[key];
					string myatt = attPath + attachNewPath;

					int tmpCounter = 0;
					// If the display name is already taken under the attachment path, the file
					// goes into numbered subfolders instead: "report.pdf" goes to
					// "0.0\report.pdf", then "1.1\report.pdf", and so on.
					while (System.IO.File.Exists(myatt))
					{
						string localAttPath = attPath + tmpCounter + "." + tmpCounter;
						if (!System.IO.Directory.Exists(localAttPath))
						{
							System.IO.Directory.CreateDirectory(localAttPath);
						}
						myatt = localAttPath + "\\" + attachNewPath;
						tmpCounter = tmpCounter + 1;
					}

					try
					{
						// Occorre creare le cartelle su file system se non esistono, in quanto non garantiti!!!
						System.IO.FileInfo fileinfo = new System.IO.FileInfo(myatt);
						if (!fileinfo.Directory.Exists)
							fileinfo.Directory.Create();

						// Moving the temp file to a path ending in the display name makes CDO
						// attach it under that name. If the move fails, the error is logged and
						// that attachment is left out, its temp file deleted.
						System.IO.File.Move(key, myatt);
						myMsg.AddAttachment(myatt, string.Empty, string.Empty);
						attachList.Add(myatt);
					} 
					catch (Exception e)
					{
						logger.error("Unable to move \"" + key + "\" to \"" + myatt + "\"", e);
						deleteAttachment(key);
					}
				}
			}

			ADODB.Stream myMsgStream = null;
			// Apro lo stream sul messaggio mime
			try
			{
				// Imposto il tipo di dato come mime
				myMsg.MimeFormatted = true;
				
				// Leggo lo stream
				myMsgStream = myMsg.GetStream();
				
				// Provo a salvare il file e se non ci riesco lo traccio a log
                if (!fname.EndsWith(".eml"))
                    fname += ".eml";
                myMsgStream.SaveToFile(fname, SaveOptionsEnum.adSaveCreateOverWrite);
                logger.info("Written message to " + fname);
			}
			catch (Exception e)
			{
                logger.error("Error saving to eml file: " + fname, e);
			}

			// Operazioni di cleanup per gli allegati
			if (AttachmentList != null && AttachmentList.Count > 0)
			{
				// Libero le risorse associate alla lista degli allegati
				AttachmentList.Clear();

				// Cancello gli allegati dal file system
				for (int i = 0; i < attachList.Count; i++)
				{
					string attPath = (string)attachList[i];
					System.IO.File.Delete(attPath);
				}
				attachList.Clear();
				attachList = null;
			}
			return fname;
		}

		public void deleteAttachment(string pFilename)
		{
			try 
			{
				if (System.IO.File.Exists(pFilename))
				{
					System.IO.File.Delete(pFilename);
				}
			}
			catch 
			{
                logger.error("Unable to delete temporary attachment file " + pFilename);
			}
		}

		public void deleteAllAttachments()
		{
			// Only the temp paths, the keys, are deleted. Missing files are skipped, and errors
			// are logged without stopping the loop.
			IEnumerator myEnumerator = AttachmentList.GetKeyList().GetEnumerator();
			while (myEnumerator.MoveNext())
			{
				deleteAttachment((string)myEnumerator.Current);
			}
			AttachmentList.Clear();
		}


	}
}
