/*
 * Keeps the notes attached to a document in one encrypted file named after the item ID, inside a
 * hidden document library that SaveNotes creates on first use. Notes become text with '^' between
 * fields and '|' between notes, and the content field is escaped so it can hold those characters.
 * AddNote and DeleteNote read the whole list with ReadNotes, change it, then write it back with
 * SaveNotes or remove the file when no note is left. SharePoint access runs with elevated
 * privileges, and item event receivers are switched off around each write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace QuaviVan
{
    /// <summary>
    /// Position and author are kept as the text sent in; nothing here parses them.
    /// </summary>
    public class PreviewNote
    {
        public string NoteID = "";
        public string Left = "";
        public string Top = "";
        public string Author = "";
        public string Content = "";
    }

    public class NotesManager
    {
        /// <summary>
        /// Needs at least five '^'-separated parts, or indexing throws; extra parts are ignored.
        /// Only Content is unescaped, so "ntNew^10^20^me^a%7Cb" gives id ntNew and content "a|b".
        /// </summary>
        public PreviewNote StringToNote(string sNote)
        {
            string[] parts = sNote.Split('^');
            PreviewNote pn = new PreviewNote();
            pn.NoteID = parts[0];
            pn.Left = parts[1];
            pn.Top = parts[2];
            pn.Author = parts[3];
            pn.Content = UnescapeSeparators(parts[4]);
            return pn;
        }
        public string NoteToString(PreviewNote note)
        {
            // Only Content is escaped, so a '^' or '|' in another field would split the stored
            // list wrongly when read.
            return note.NoteID + "^" + note.Left + "^" + note.Top + "^" + note.Author + "^" + EscapeSeparators(note.Content);
        }

        // The text travels as %25, %5E and %7C for %, ^ and |, so that it cannot split a note.
        private static string EscapeSeparators(string sText)
        {
            return sText.Replace("%", "%25").Replace("^", "%5E").Replace("|", "%7C");
        }

        /// <summary>
        /// Undoes the escapes with %25 last, so text "%5E", stored as "%255E", comes back as "%5E"
        /// and not as "^".
        /// </summary>
        private static string UnescapeSeparators(string sText)
        {
            return sText.Replace("%7C", "|").Replace("%5E", "^").Replace("%25", "%");
        }

        /// <summary>
        /// An empty list gives an empty string. Empty content is replaced by one space in the
        /// passed notes themselves, so callers see that change too.
        /// </summary>
        public string NotesListToString(List<PreviewNote> notes)
        {
            string s = "";
            foreach (var n in notes)
            {
                if (string.IsNullOrEmpty(n.Content))
                    n.Content = " ";
                if (s != "")
                    s += "|";
                s += NoteToString(n);
            }
            return s;
        }

        /// <summary>
        /// The id ntNew gets a fresh id of "nt" plus a new GUID. Any other id replaces the note
        /// with that id, or is appended unchanged if no note has it. The saved list is returned.
        /// </summary>
        public List<PreviewNote> AddNote(string noteData, Guid siteID, Guid webID, Guid itemID)
        {
            List<PreviewNote> notes = ReadNotes(siteID, webID, itemID);

            PreviewNote note = StringToNote(noteData);
            int iNoteIndex = -1;
            if (note.NoteID == "ntNew")
                note.NoteID = "nt" + Guid.NewGuid().ToString();
            else
            {
                for (int i = 0; i < notes.Count; i++)
                {
                    if (notes[i].NoteID == note.NoteID)
                    {
                        iNoteIndex = i;
                        break;
                    }
                }
            }
            if (iNoteIndex < 0)
                notes.Add(note);
            else 
                notes[iNoteIndex] = note;
            // The whole list is serialized again and stored over the previous file.
            string sNotesData = NotesListToString(notes);
            SaveNotes(sNotesData, siteID, webID, itemID);
            return notes;
        }

        /// <summary>
        /// An unknown id removes nothing, yet the unchanged list is still written back. Removing
        /// the last note deletes the file instead of saving empty text, and the returned list is
        /// then empty.
        /// </summary>
        public List<PreviewNote> DeleteNote(string noteID, Guid siteID, Guid webID, Guid itemID)
        {
            List<PreviewNote> notes = ReadNotes(siteID, webID, itemID);
            int iNoteIndex = -1;
            for (int i = 0; i < notes.Count; i++)
            {
                if (notes[i].NoteID == noteID)
                {
                    iNoteIndex = i;
                    break;
                }
            }
            if (iNoteIndex >= 0)
                notes.RemoveAt(iNoteIndex);

            if (notes.Count > 0)
            {
                string sNotesData = NotesListToString(notes);
                SaveNotes(sNotesData, siteID, webID, itemID);
            }
            else 
                RealDeleteNoteFile( siteID,  webID,  itemID);

            return notes;
        }

        /// <summary>
        /// Any failure, including one inside the elevated code, is rethrown as an
        /// ApplicationException with the cause kept as its inner exception.
        /// </summary>
        private void RealDeleteNoteFile(Guid siteID, Guid webID, Guid itemID)
        {
            try {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (SPSite site = new SPSite(siteID))
                    {
                        using (SPWeb web = site.OpenWeb(webID))
                        {
                            // Allows changes to this web without the form-digest check of a POST
                            // request.
                            web.AllowUnsafeUpdates = true;
                            SPList notesList = web.Lists.TryGetList("Lorlevo Notes List");
                            if (notesList != null)
                            {
                                EventFiringHandler efh = new EventFiringHandler();
                                // Receivers stay off only until the finally block turns them on
                                // again, whether or not the delete succeeds.
                                efh.DisableHandleEventFiring();
                                try
                                {
                                    SPFolder notesFolder = notesList.RootFolder;
                                    string serverRelativeUrl = notesFolder.ServerRelativeUrl;
                                    if (!serverRelativeUrl.EndsWith("/"))
                                        serverRelativeUrl += "/";
                                    serverRelativeUrl += itemID.ToString() + ".ntf";
                                    object existing = null;
                                    try
                                    {
                                        // A path with nothing behind it may throw; that case is
                                        // treated the same as a missing file.
                                        existing = web.GetFileOrFolderObject(serverRelativeUrl);
                                    }
                                    catch { }
                                    if (existing != null && (existing is SPFile) && (existing as SPFile).Exists)
                                    {
                                        SPFile notesFile = ((SPFile)existing);
                                        // Deleting through the list item removes the file together
                                        // with its library entry.
                                        notesFile.Item.Delete();
                                    }
                                }
                                finally
                                {
                                    efh.EnableHandleEventFiring();
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception Ex)
            {
                throw new ApplicationException("The notes file cannot be deleted: " + Ex.Message, Ex);
            }
        }

        /// <summary>
        /// Unlike ReadNotes and RealDeleteNoteFile, this method does not wrap its errors; they
        /// reach the caller as thrown.
        /// </summary>
        private void SaveNotes(string sContent, Guid siteID, Guid webID, Guid itemID)
        {
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(siteID))
                {
                    using (SPWeb web = site.OpenWeb(webID))
                    {
                        web.AllowUnsafeUpdates = true;
                        SPList notesList = web.Lists.TryGetList("Lorlevo Notes List");
                        if (notesList == null)
                        {
                            EventFiringHandler efh = new EventFiringHandler();
                            efh.DisableHandleEventFiring();
                            try
                            {
                                // The title also serves as the description; Hidden keeps the
                                // library out of the site's normal list views.
                                Guid listID = web.Lists.Add("Lorlevo Notes List", "Lorlevo Notes List", SPListTemplateType.DocumentLibrary);
                                notesList = web.Lists[listID];
                                notesList.Hidden = true;
                                notesList.Update();
                            }
                            finally
                            {
                                efh.EnableHandleEventFiring();
                            }
                        }
                        EventFiringHandler efh1 = new EventFiringHandler();
                        efh1.DisableHandleEventFiring();
                        try
                        {
                            SPFolder notesFolder = notesList.RootFolder;
                            string serverRelativeUrl = notesFolder.ServerRelativeUrl;
                            if (!serverRelativeUrl.EndsWith("/"))
                                serverRelativeUrl += "/";
                            // The file is the item GUID plus ".ntf" directly under the library
                            // root, the same path that ReadNotes and RealDeleteNoteFile build.
                            serverRelativeUrl += itemID.ToString() + ".ntf";
                            MemoryStream ms = new MemoryStream();
                            // The item ID text is the password and the site ID text is the salt,
                            // so ReadNotes must use the same pair; one item's file cannot be read
                            // with another item's key.
                            CryptoPreview cw = new CryptoPreview(itemID.ToString(), siteID.ToString());
                            cw.EncryptString(sContent, ms);
                            // Rewound because Files.Add reads from the current position, which is
                            // at the end after encrypting.
                            ms.Position = 0;
                            // The true argument overwrites an existing notes file.
                            notesFolder.Files.Add(serverRelativeUrl, ms, true);
                            ms.Close();
                        }
                        finally
                        {
                            efh1.EnableHandleEventFiring();
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Returns an empty list when the library, the file or its content is missing.
        /// </summary>
        public List<PreviewNote> ReadNotes(Guid siteID, Guid webID, Guid itemID)
        {
            List<PreviewNote> res = new List<PreviewNote>();
            try {
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    using (SPSite site = new SPSite(siteID))
                    {
                        using (SPWeb web = site.OpenWeb(webID))
                        {
                            SPList notesList = web.Lists.TryGetList("Lorlevo Notes List");
                            if (notesList != null)
                            {
                                SPFolder notesFolder = notesList.RootFolder;
                                string serverRelativeUrl = notesFolder.ServerRelativeUrl;
                                if (!serverRelativeUrl.EndsWith("/"))
                                    serverRelativeUrl += "/";
                                serverRelativeUrl += itemID.ToString() + ".ntf";
                                object existing = null;
                                try {
                                    existing = web.GetFileOrFolderObject(serverRelativeUrl);
                                }
                                catch { }
                                if (existing != null && (existing is SPFile) && (existing as SPFile).Exists)
                                {
                                    SPFile notesFile = existing as SPFile;
                                    // DecryptString closes this stream through its CryptoStream;
                                    // it is closed again just below.
                                    Stream inp = notesFile.OpenBinaryStream(SPOpenBinaryOptions.SkipVirusScan);
                                    CryptoPreview cw = new CryptoPreview(itemID.ToString(), siteID.ToString());
                                    string sContent = cw.DecryptString(inp);
                                    inp.Close();
                                    if (!string.IsNullOrEmpty(sContent)) {
                                        // Text without any '^' is taken as one plain note with id
                                        // ntOld and no position. Its Author becomes the file
                                        // item's RealAuthor and Modified values joined by ", ".
                                        // Both fields must exist on the item, or the lookup throws
                                        // and the read fails.
                                        if (!sContent.Contains("^"))
                                        {
                                            PreviewNote pn1 = new PreviewNote();
                                            res.Add(pn1);
                                            pn1.NoteID = "ntOld";
                                            pn1.Content = sContent;
                                            SPListItem itm = notesFile.Item;
                                            SPField fdAuthor = itm.Fields.GetFieldByInternalName("RealAuthor");
                                            SPField fdModified = itm.Fields.GetFieldByInternalName("Modified");
                                            pn1.Author = fdAuthor.GetFieldValueAsText(itm[fdAuthor.Id]) + ", " + fdModified.GetFieldValueAsText(itm[fdModified.Id]);
                                        }
                                        else
                                        {
                                            // Each note is parsed as in StringToNote; one with
                                            // fewer than five parts makes the whole read fail
                                            // rather than return the rest.
                                            string[] all = sContent.Split('|');
                                            foreach (string sNote in all)
                                            {
                                                var noteParts = sNote.Split('^');
                                                PreviewNote pn1 = new PreviewNote();
                                                res.Add(pn1);
                                                pn1.NoteID = noteParts[0];
                                                pn1.Left = noteParts[1];
                                                pn1.Top = noteParts[2];
                                                pn1.Author = noteParts[3];
                                                pn1.Content = UnescapeSeparators(noteParts[4]);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception Ex)
            {
                // A partial list would be saved over the notes file by AddNote and DeleteNote.
                throw new ApplicationException("The notes cannot be read: " + Ex.Message, Ex);
            }
            return res;
        }
    }
}
