/*
 * Reads an Outlook message from a stream and exposes its subject, sender, body and
 * semicolon-joined summary strings. The constructor builds the To and CC recipient lists, the
 * attachment file names and the embedded message names in one pass. The properties only return
 * these strings or read from the stored message. Read failures in each stage are swallowed, so
 * that stage's list keeps whatever was gathered before the error.
 */
using System;
using System.IO;
using iwantedue.OutlookStorage;

namespace NortaNix
{
    public class MSGConverter
    {
        Message message;
        /// <summary>
        /// Each list is filled only by the constructor as names joined by "; ", and stays "" when
        /// nothing is found.
        /// </summary>
        string mRecipientsTo = "";
        string mRecipientsCC = "";
        string mAttachments = "";

        public MSGConverter(Stream strm)
        {
            message = new Message(strm);
            try
            {
                // If enumeration throws partway, the names gathered so far are kept and the empty
                // catch lets construction continue.
                foreach (Recipient rcp in message.Recipients)
                {
                    // Any recipient type other than To, not just CC, goes into the CC list.
                    if (rcp.Type == RecipientType.To)
                        AddRecipient(rcp.DisplayName, ref mRecipientsTo);
                    else
                        AddRecipient(rcp.DisplayName, ref mRecipientsCC);
                }
            }
            catch
            {
            }

            try
            {
                foreach (Attachment att in message.Attachments)
                {
                    try
                    {
                        // Attachments with a content id or no file name are skipped, as are names
                        // without a dot below; for example "a.pdf" is listed but "README" is not.
                        if (att.ContentId != null || string.IsNullOrEmpty(att.Filename))
                        {
                            continue;
                        }

                        if (att.Filename.IndexOf(".") < 0)
                        {
                            continue;
                        };

                        if (mAttachments != "")
                            mAttachments += "; ";

                        mAttachments += att.Filename;
                    }
                    catch
                    {
                        //some corrupted attachment
                    }
                }
            }
            catch
            {
            }

            try
            {
                // Embedded messages are listed by subject plus ".msg" after any file names, so a
                // subject "Report" gives "Report.msg".
                foreach (Message msg in message.Messages)
                {
                    if (mAttachments != "")
                        mAttachments += "; ";

                    mAttachments += msg.Subject + ".msg";
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the "; " separator only when the target already holds text, so adding "A" and then
        /// "B" gives "A; B".
        /// </summary>
        private void AddRecipient(string rcpDisplayName, ref string rcpString)
        {
            if (rcpString != "")
                rcpString += "; ";

            rcpString += rcpDisplayName;
        }

        /// <summary>
        /// Returns null if reading the RTF bytes throws; Body below has no catch, so its exceptions
        /// reach the caller.
        /// </summary>
        public byte[] MsgBody
        {
            get
            {
                try
                {
                    return message.GetBodyRTF();
                }
                catch
                {
                    return null;
                }
            }
        }

        public string Body
        {
            get
            {
                return message.BodyRTF;
            }
        }

        public string Subject
        {
            get
            {
                return message.Subject;
            }
        }

        public string RecipientsTo
        {
            get
            {
                return mRecipientsTo;
            }
        }

        public string RecipientsCC
        {
            get
            {
                return mRecipientsCC;
            }
        }
        /// <summary>
        /// Returns null when reading the sender throws.
        /// </summary>
        public string From
        {
            get
            {
                try
                {
                    return message.From;
                }
                catch
                {
                    return null;
                }
            }
        }
        public string Attachments
        {
            get
            {
                return mAttachments;
            }
        }
    }
}
