/*
 * Tests farm settings and the notes manager. Settings are stored in the farm property bag, and
 * Load resets an out-of-range item limit and an unparsable log level to defaults. Notes are kept
 * per document in an encrypted file in a notes list. The tests cover adding, updating by ID,
 * deleting, separators inside the text, and refusing to overwrite a file that cannot be read.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using QuaviVan;
using Xunit;

namespace docPreview.Tests
{
    public class SettingsAndNotesTests : FarmTest
    {
        [Fact]
        public void FarmSettingsSaveAndLoadWithOutOfRangeValuesResetTo500()
        {
            LorlevoPreviewFarmSettings oSettings = new LorlevoPreviewFarmSettings();
            oSettings.LogLevel = 2;
            // 20000 is out of range, so Save stores 500 instead.
            oSettings.MaxConvertedItems = 20000;
            oSettings.Save();

            Assert.Equal("500", SPFarm.Local.Properties[LorlevoPreviewFarmSettings.MaxConvertedItemsFarmProperty]);
            Assert.Equal(2, LorlevoPreviewFarmSettings.Load().LogLevel);

            // Load applies the same rule to stored text: 40 resets to 500 and 10000 is kept.
            SPFarm.Local.Properties[LorlevoPreviewFarmSettings.MaxConvertedItemsFarmProperty] = "40";
            Assert.Equal(500, LorlevoPreviewFarmSettings.Load().MaxConvertedItems);
            SPFarm.Local.Properties[LorlevoPreviewFarmSettings.MaxConvertedItemsFarmProperty] = "10000";
            Assert.Equal(10000, LorlevoPreviewFarmSettings.Load().MaxConvertedItems);
            // A non-numeric log level reads as 0.
            SPFarm.Local.Properties[LorlevoPreviewFarmSettings.LogLevelFarmProperty] = "verbose";
            Assert.Equal(0, LorlevoPreviewFarmSettings.Load().LogLevel);
        }

        [Fact]
        public void NotesAreAddedUpdatedAndDeletedThroughTheEncryptedNotesFile()
        {
            NotesManager oNotes = new NotesManager();
            Guid gSite = Site.ID, gWeb = Site.RootWeb.ID, gItem = Upload(Documents, "report.docx").UniqueId;

            // AddNote returns the document's notes after the change; with one note, Single gives
            // it together with its assigned ID.
            PreviewNote oFirst = oNotes.AddNote("ntNew^10^20^Anna^First note", gSite, gWeb, gItem).Single();
            oNotes.AddNote("ntNew^30^40^Ben^Second note", gSite, gWeb, gItem);
            // A known ID in place of "ntNew" updates that note where it is, so it stays first.
            oNotes.AddNote(oFirst.NoteID + "^15^25^Anna^Changed note", gSite, gWeb, gItem);
            // Deleting an unknown ID changes nothing.
            oNotes.DeleteNote("ntUnknown", gSite, gWeb, gItem);

            Assert.Equal(new[] { "Changed note", "Second note" }, oNotes.ReadNotes(gSite, gWeb, gItem).Select(n => n.Content));
            // The notes file is named by the document's UniqueId plus ".ntf" and sits in the notes
            // list's root folder.
            SPFile oFile = (SPFile)Site.RootWeb.GetFileOrFolderObject(Site.RootWeb.Lists.TryGetList("Lorlevo Notes List").RootFolder.ServerRelativeUrl + "/" + gItem + ".ntf");
            // The stored bytes do not contain the note text as plain UTF-8.
            Assert.DoesNotContain("Changed note", Encoding.UTF8.GetString(oFile.OpenBinary()));

            string sSecond = oNotes.ReadNotes(gSite, gWeb, gItem)[1].NoteID;
            Assert.Single(oNotes.DeleteNote(sSecond, gSite, gWeb, gItem));
            // Deleting the last note returns an empty list and removes the file itself.
            Assert.Empty(oNotes.DeleteNote(oFirst.NoteID, gSite, gWeb, gItem));
            Assert.False(oFile.Exists);
            Assert.Empty(oNotes.ReadNotes(gSite, gWeb, gItem));
        }

        [Fact]
        public void NotesKeepSeparatorsInTheirTextAndAnUnreadableNotesFileIsNotOverwritten()
        {
            NotesManager oNotes = new NotesManager();
            Guid gSite = Site.ID, gWeb = Site.RootWeb.ID, gItem = Upload(Documents, "report.docx").UniqueId;

            // Building the string through NoteToString lets the '%', '|' and '^' in the text come
            // back unchanged from ReadNotes.
            oNotes.AddNote(oNotes.NoteToString(new PreviewNote { NoteID = "ntNew", Left = "1", Top = "2", Author = "Anna", Content = "50% | a^b" }), gSite, gWeb, gItem);
            oNotes.AddNote("ntNew^3^4^Ben^Second note", gSite, gWeb, gItem);
            Assert.Equal(new[] { "50% | a^b", "Second note" }, oNotes.ReadNotes(gSite, gWeb, gItem).Select(n => n.Content));

            SPList oNotesList = Site.RootWeb.Lists.TryGetList("Lorlevo Notes List");
            // Overwrites the notes file with plain text that cannot be decrypted.
            SPFile oFile = Upload(oNotesList, gItem + ".ntf", "not encrypted");
            // Both adding and deleting throw instead of replacing the unreadable file, and its
            // content stays as it was.
            Assert.Throws<ApplicationException>(() => oNotes.AddNote("ntNew^5^6^Anna^Third note", gSite, gWeb, gItem));
            Assert.Throws<ApplicationException>(() => oNotes.DeleteNote("ntUnknown", gSite, gWeb, gItem));
            Assert.Equal("not encrypted", Encoding.UTF8.GetString(oFile.OpenBinary()));
        }
    }
}
