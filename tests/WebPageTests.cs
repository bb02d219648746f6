/*
 * Tests the layout pages end to end over HTTP. A fixture builds one farm with a trial, runs the
 * assignment job and adds a document with a preview value and a Hebrew web. It then starts the
 * example serve script on a free port and waits until the script answers. Get and PostBack send
 * plain HTTP requests, and PostBack rebuilds an ASP.NET form from returned HTML, so tests drive
 * the settings, search preview, preview frame and excluded libraries pages as a browser would. All
 * tests in the class share this server and farm, so what one test saves, such as settings or
 * notes, is seen by later ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using QuaviVan;
using QuaviVanFarm;
using Xunit;

namespace docPreview.Tests
{
    /// <summary>
    /// A farm after the host example's deploy, trial, run-job and upload, served by the host
    /// example's web script (fastcgi-mono-server4 behind nginx).
    /// </summary>
    public class WebServerFixture : IDisposable
    {
        /// <summary>
        /// This farm file is separate from the one FarmTest uses; the served pages get the same
        /// path through their environment.
        /// </summary>
        public readonly string FarmFile = Path.Combine(Path.GetTempPath(), "webfarm" + Guid.NewGuid().ToString("N") + ".bin");
        public readonly string Url;
        public readonly Guid SiteId, WebId, DocumentId, HebrewWebId, HebrewDocumentId;
        private readonly Process m_oServer;

        public WebServerFixture()
        {
            Environment.SetEnvironmentVariable("SPFARM", FarmFile);
            // Takes a port whose next port was also free when checked.
            int iPort = FreePortPair();
            Url = "http://127.0.0.1:" + iPort;
            FarmHost.Deploy(Url);
            // The trial is started before the job runs; the licence tests show that an expired
            // trial stops the job.
            LorlevoLicense.StartTrial();
            FarmHost.RunJob(globfunc.cn_doc_preview_timer__assignment_job_name);

            SPSite oSite = new SPSite(Url);
            SPList oDocuments = oSite.RootWeb.Lists.TryGetList("Documents");
            // The file content is one byte; no conversion is run, and the preview value is set by
            // hand below.
            SPListItem oDocument = oDocuments.RootFolder.Files.Add("report.docx", new MemoryStream(new byte[] { 1 }), true).Item;
            SiteId = oSite.ID;
            WebId = oSite.RootWeb.ID;
            DocumentId = oDocument.UniqueId;
            // The preview value the conversion job gives a converted document.
            oDocument["Lorlevo_x0020_Document_x0020_Preview"] = "/_layouts/15/QuaviVan/preview.aspx?ID=" + DocumentId + "&WebID=" + WebId + "&SiteID=" + SiteId;
            oDocument.SystemUpdate();
            // Locale 1037 makes this web Hebrew, which the frame test expects to render right to
            // left.
            SPWeb oHebrew = oSite.AllWebs.Add("hebrew", "Hebrew", "", 1037, "STS#0", false, false);
            HebrewWebId = oHebrew.ID;
            HebrewDocumentId = oHebrew.Lists.TryGetList("Documents").RootFolder.Files.Add("hebrew.docx", new MemoryStream(new byte[] { 1 }), true).UniqueId;

            // The script is found four folders above the test output folder.
            string sScript = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../examples/QuaviVanFarm/serve.sh"));
            // The script gets the port and a ".web" path beside the farm file; SPFARM is set for
            // the child process so the served pages open this farm.
            ProcessStartInfo psi = new ProcessStartInfo("bash", "\"" + sScript + "\" " + iPort + " \"" + FarmFile + ".web\"");
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["SPFARM"] = FarmFile;
            m_oServer = Process.Start(psi);

            // Polls up to 240 times half a second apart, about two minutes, until the preview
            // types page returns 200. A failed request has Status 0 and keeps the loop going, and
            // a server that never starts lets the tests fail on their own requests.
            for (int i = 0; i < 240 && Get("/_layouts/15/QuaviVan/previewtypes.aspx").Status != 200; i++)
                Thread.Sleep(500);
        }

        private static int FreePortPair()
        {
            // Loops until a chosen port and the one after it both bind; each round releases both
            // ports before returning.
            while (true)
            {
                // Port 0 lets the system pick a free port.
                TcpListener oFirst = new TcpListener(IPAddress.Loopback, 0);
                oFirst.Start();
                int iPort = ((IPEndPoint)oFirst.LocalEndpoint).Port;
                try
                {
                    // Binding the next port shows it is free only at this moment; it is released
                    // at once. If binding fails, the loop tries a new first port.
                    TcpListener oSecond = new TcpListener(IPAddress.Loopback, iPort + 1);
                    oSecond.Start();
                    oSecond.Stop();
                    return iPort;
                }
                catch (SocketException)
                {
                }
                finally
                {
                    oFirst.Stop();
                }
            }
        }

        public void Dispose()
        {
            // SIGTERM lets the script stop nginx and the fastcgi server.
            Process.Start("kill", "-TERM " + m_oServer.Id).WaitForExit();
            // Waits up to ten seconds for the script to finish stopping its servers.
            m_oServer.WaitForExit(10000);
            Environment.SetEnvironmentVariable("SPFARM", null);
        }

        public class Response
        {
            public int Status;
            public string Location;
            public string Body;
        }

        public Response Get(string sPath)
        {
            // A null form makes Send issue a GET.
            return Send(sPath, null);
        }

        /// <summary>
        /// Posts the page's form back as a browser would, with the given fields changed and the
        /// given button pressed.
        /// </summary>
        public Response PostBack(string sPath, string sPage, string sButton, Dictionary<string, string> fields)
        {
            // Collects what a browser would post: named inputs other than submit and image
            // buttons, and checkboxes or radios only when checked.
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (Match oInput in Regex.Matches(sPage, "<input\\b[^>]*>"))
            {
                string sName = Attribute(oInput.Value, "name"), sType = Attribute(oInput.Value, "type");
                if (sName == null || sType == "submit" || sType == "image" || ((sType == "checkbox" || sType == "radio") && Attribute(oInput.Value, "checked") == null))
                    continue;
                // An input without a value attribute posts "on", as browsers do for a checked box.
                form[sName] = Attribute(oInput.Value, "value") ?? "on";
            }
            foreach (Match oSelect in Regex.Matches(sPage, "<select\\b([^>]*)>(.*?)</select>", RegexOptions.Singleline))
            {
                // Only an option marked selected="selected" is posted for its select.
                Match oOption = Regex.Match(oSelect.Groups[2].Value, "<option\\b[^>]*selected=\"selected\"[^>]*>");
                if (oOption.Success)
                    form[Attribute(oSelect.Groups[1].Value, "name")] = Attribute(oOption.Value, "value");
            }
            // A null value in fields removes that field, as unchecking a box would; any other
            // value replaces or adds it.
            foreach (KeyValuePair<string, string> oField in fields)
            {
                if (oField.Value == null)
                    form.Remove(oField.Key);
                else
                    form[oField.Key] = oField.Value;
            }
            // The button's name is posted with any value so the page raises that button's click
            // event.
            if (sButton != null)
                form[sButton] = "x";
            // Keys and values are percent-escaped and joined as url-encoded form data.
            return Send(sPath, string.Join("&", form.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value))));
        }

        public static string Attribute(string sTag, string sName)
        {
            // Only double-quoted values are read, and entities such as &amp; are decoded; a
            // missing attribute gives null.
            Match oMatch = Regex.Match(sTag, "\\b" + sName + "=\"([^\"]*)\"");
            return oMatch.Success ? WebUtility.HtmlDecode(oMatch.Groups[1].Value) : null;
        }

        /// <summary>
        /// The value of the input with that id, as the page renders it.
        /// </summary>
        public static string InputValue(string sPage, string sId)
        {
            Match oMatch = Regex.Match(sPage, "<input\\b[^>]*id=\"" + sId + "\"[^>]*>");
            // Null means no input has that id; an input without a value attribute gives an empty
            // string.
            return oMatch.Success ? Attribute(oMatch.Value, "value") ?? "" : null;
        }

        private Response Send(string sPath, string sForm)
        {
            HttpWebRequest oRequest = (HttpWebRequest)WebRequest.Create(Url + sPath);
            // Redirects are not followed, so tests can read the 302 status and its Location.
            oRequest.AllowAutoRedirect = false;
            oRequest.Timeout = 120000;
            if (sForm != null)
            {
                oRequest.Method = "POST";
                oRequest.ContentType = "application/x-www-form-urlencoded";
                byte[] abForm = Encoding.UTF8.GetBytes(sForm);
                using (Stream s = oRequest.GetRequestStream())
                    s.Write(abForm, 0, abForm.Length);
            }
            HttpWebResponse oResponse;
            try
            {
                oResponse = (HttpWebResponse)oRequest.GetResponse();
            }
            catch (WebException ex)
            {
                // Error statuses such as 404 or 500 raise WebException but still return a
                // response, which is handled like any other. Without one, as on a refused
                // connection, Status is 0 and Body holds the message.
                oResponse = ex.Response as HttpWebResponse;
                if (oResponse == null)
                    return new Response { Status = 0, Body = ex.Message };
            }
            // The response is disposed after its body is read.
            using (oResponse)
            using (StreamReader sr = new StreamReader(oResponse.GetResponseStream()))
                return new Response { Status = (int)oResponse.StatusCode, Location = oResponse.Headers["Location"], Body = sr.ReadToEnd() };
        }
    }

    /// <summary>
    /// xUnit creates one WebServerFixture before this class's first test and disposes it after the
    /// last.
    /// </summary>
    public class WebPageTests : IClassFixture<WebServerFixture>
    {
        private const string cn_Layouts = "/_layouts/15/QuaviVan/";
        private readonly WebServerFixture m_oServer;

        public WebPageTests(WebServerFixture oServer)
        {
            m_oServer = oServer;
        }

        private string FrameQuery(Guid gItem, Guid gWeb)
        {
            // The frame URL always uses the fixture's site ID; the item and web vary between the
            // root and the Hebrew web.
            return "previewframe.aspx?ID=" + gItem + "&WebID=" + gWeb + "&SiteID=" + m_oServer.SiteId;
        }

        [Fact]
        public void SettingsPageShowsDefaultsRefusesASizeOf300AndSavesWhatPreviewTypesGives()
        {
            string sDefaultTypes = m_oServer.Get(cn_Layouts + "previewtypes.aspx").Body;
            // The default type list begins with these Word formats; the full body is kept to show
            // that a refused save changes nothing.
            Assert.StartsWith("docx;docm;dot;mht;doc;", sDefaultTypes);

            string sPage = m_oServer.Get(cn_Layouts + "settings.aspx").Body;
            // Default settings are an image size of 1200, quality 100 and five pages.
            Assert.Equal("1200", WebServerFixture.InputValue(sPage, "ucConfig1_tbSize"));
            Assert.Equal("100", WebServerFixture.InputValue(sPage, "ucConfig1_tbQuality"));
            Assert.Equal("5", WebServerFixture.InputValue(sPage, "ucConfig1_tbPagesCount"));

            // 300 is below the allowed size range of 400 to 1200, so the save is refused with this
            // validation message.
            string sRefused = m_oServer.PostBack(cn_Layouts + "settings.aspx", sPage, "ucConfig1$bSave", new Dictionary<string, string> { { "ucConfig1$tbSize", "300" } }).Body;
            Assert.Contains("Image size must be a whole number from 400 to 1200.", sRefused);
            Assert.DoesNotContain("The settings were saved.", sRefused);
            Assert.Equal(sDefaultTypes, m_oServer.Get(cn_Layouts + "previewtypes.aspx").Body);

            // Every format but .docx and .pdf cleared.
            Dictionary<string, string> fields = new Dictionary<string, string> { { "ucConfig1$tbSize", "800" } };
            // Finds the format checkboxes by their generated names and values; each one except
            // .docx and .pdf is left out of the post, so it arrives unchecked.
            foreach (Match oBox in Regex.Matches(sPage, "name=\"(ucConfig1\\$ctl\\d+\\$cbList[AB]\\d+\\$\\d+)\"[^>]*value=\"([^\"]*)\""))
                if (oBox.Groups[2].Value != ".docx" && oBox.Groups[2].Value != ".pdf")
                    fields[oBox.Groups[1].Value] = null;
            string sSaved = m_oServer.PostBack(cn_Layouts + "settings.aspx", sPage, "ucConfig1$bSave", fields).Body;

            Assert.Contains("The settings were saved.", sSaved);
            // Saved types drop the leading dot and are joined with ';'.
            Assert.Equal("docx;pdf", m_oServer.Get(cn_Layouts + "previewtypes.aspx").Body);
            Assert.Equal("800", WebServerFixture.InputValue(m_oServer.Get(cn_Layouts + "settings.aspx").Body, "ucConfig1_tbSize"));
        }

        [Fact]
        public void SearchPreviewRedirectsToTheFrameOfTheDocument()
        {
            // The document URL goes in src; other parameters such as sz are passed on to the frame
            // redirect.
            WebServerFixture.Response oDocument = m_oServer.Get(cn_Layouts + "searchpreview.aspx?src=" + Uri.EscapeDataString(m_oServer.Url + "/Documents/report.docx") + "&sz=2");
            WebServerFixture.Response oNoSource = m_oServer.Get(cn_Layouts + "searchpreview.aspx");
            // The Hebrew document has no preview value, so it goes to the bare frame, just like a
            // request without src.
            WebServerFixture.Response oNoPreview = m_oServer.Get(cn_Layouts + "searchpreview.aspx?src=" + Uri.EscapeDataString(m_oServer.Url + "/hebrew/Documents/hebrew.docx"));

            Assert.Equal(302, oDocument.Status);
            Assert.Equal(m_oServer.Url + cn_Layouts + FrameQuery(m_oServer.DocumentId, m_oServer.WebId) + "&sz=2", oDocument.Location);
            Assert.EndsWith(cn_Layouts + "previewframe.aspx", oNoSource.Location);
            Assert.EndsWith(cn_Layouts + "previewframe.aspx", oNoPreview.Location);
        }

        [Fact]
        public void PreviewFrameFillsItsFieldsAndAddsAndDeletesAStickerInAnyLanguage()
        {
            string sPath = cn_Layouts + FrameQuery(m_oServer.DocumentId, m_oServer.WebId);
            string sPage = m_oServer.Get(sPath).Body;
            // The frame's image URL points at preview.aspx for this document.
            Assert.StartsWith(m_oServer.Url + cn_Layouts + "preview.aspx?ID=" + m_oServer.DocumentId, WebServerFixture.InputValue(sPage, "tbImageURL"));
            // 1033 is the root web's language.
            Assert.Equal("1033", WebServerFixture.InputValue(sPage, "tbLang"));
            Assert.Equal("1", WebServerFixture.InputValue(sPage, "tbEditable"));
            // The current user shown is the account that runs both the tests and the server.
            Assert.Equal(Environment.UserName, WebServerFixture.InputValue(sPage, "tbCurrentUser"));
            Assert.Equal("", WebServerFixture.InputValue(sPage, "tbNote"));

            // Posting "ntNew" with the create button adds a note, and the page sends it back with
            // its assigned ID.
            string sAdded = m_oServer.PostBack(sPath, sPage, "btnCreateNote", new Dictionary<string, string> { { "tbNote", "ntNew^10^10^" + Environment.UserName + "^Please check page 2" } }).Body;
            string sNote = WebServerFixture.InputValue(sAdded, "tbNote");
            // A new ID is "nt" followed by 36 hex digits and hyphens.
            Assert.Matches("^nt[0-9a-f-]{36}\\^10\\^10\\^" + Environment.UserName + "\\^Please check page 2$", sNote);
            // The sticker class is looked for in the DOM after the page's scripts ran, as read
            // through the headless browser.
            Assert.Contains("class=\"sticker\"", Chromium(m_oServer.Url + sPath));

            // Deleting posts only the ID, the part before the first '^'.
            string sDeleted = m_oServer.PostBack(sPath, sAdded, "btnDeleteNote", new Dictionary<string, string> { { "tbNote", sNote.Split('^')[0] } }).Body;
            Assert.Equal("", WebServerFixture.InputValue(sDeleted, "tbNote"));

            // The Hebrew web's frame renders its form right to left.
            Assert.Matches("<form [^>]*dir=\"rtl\"", m_oServer.Get(cn_Layouts + FrameQuery(m_oServer.HebrewDocumentId, m_oServer.HebrewWebId)).Body);
            // Without query parameters the frame shows a blank placeholder image.
            Assert.Contains("src=\"/_layouts/15/images/blank16.gif\"", m_oServer.Get(cn_Layouts + "previewframe.aspx").Body);
        }

        [Fact]
        public void PreviewFrameOfAMovedWebAddsStickersUnderTheWebsNewIds()
        {
            // The web's record in the Webs list, under the IDs it had before it was moved here.
            Guid gOldSite = Guid.NewGuid(), gOldWeb = Guid.NewGuid();
            // Adds a record to the webs list that ties /hebrew to random IDs, which belong to
            // nothing else in the farm.
            SPListItem oMoved = new PreviewCommon().CreateWebsDataList(new SPSite(m_oServer.Url)).Items.Add();
            oMoved["WebURL"] = "/hebrew";
            oMoved["WebID"] = gOldWeb.ToString();
            oMoved["SiteID"] = gOldSite.ToString();
            oMoved.Update();

            // The frame is opened with those old IDs instead of the web's current ones.
            string sPath = cn_Layouts + "previewframe.aspx?ID=" + m_oServer.HebrewDocumentId + "&WebID=" + gOldWeb + "&SiteID=" + gOldSite;
            string sAdded = m_oServer.PostBack(sPath, m_oServer.Get(sPath).Body, "btnCreateNote", new Dictionary<string, string> { { "tbNote", "ntNew^10^10^Anna^Moved" } }).Body;

            // An empty error field and the echoed note show that the frame found the moved web
            // through that record.
            Assert.Equal("", WebServerFixture.InputValue(sAdded, "tbError"));
            Assert.EndsWith("^Anna^Moved", WebServerFixture.InputValue(sAdded, "tbNote"));
        }

        [Fact]
        public void ExcludedLibrariesAreAddedListedAndDeleted()
        {
            string sPage = m_oServer.Get(cn_Layouts + "excluded.aspx").Body;
            // The web dropdown lists the root web, titled Team Site and selected, and the Hebrew
            // web; the library dropdown includes Documents.
            Assert.Contains("<option selected=\"selected\" value=\"" + m_oServer.WebId + "\">Team Site</option>", sPage);
            Assert.Contains("value=\"" + m_oServer.HebrewWebId + "\">Hebrew</option>", sPage);
            Assert.Contains(">Documents</option>", sPage);

            // Posting unchanged fields adds the selected web and library.
            string sAdded = m_oServer.PostBack(cn_Layouts + "excluded.aspx", sPage, "ucExcludedLibraries1$btnAdd", new Dictionary<string, string>()).Body;
            Assert.Contains("<td>Team Site</td><td>Documents</td>", sAdded);
            // The rendered radio uses single quotes, which Attribute does not read, so they are
            // turned into double quotes first.
            string sItem = WebServerFixture.Attribute(Regex.Match(sAdded, "<input name='rbExcluded'[^>]*>").Value.Replace('\'', '"'), "itemid");

            // The item ID goes in the hidden selection field along with the delete button.
            string sDeleted = m_oServer.PostBack(cn_Layouts + "excluded.aspx", sAdded, "ucExcludedLibraries1$Button1", new Dictionary<string, string> { { "ucExcludedLibraries1$tbSelected", sItem } }).Body;
            Assert.DoesNotContain("<input name='rbExcluded'", sDeleted);
        }

        /// <summary>
        /// The page's DOM after its scripts ran, from headless Chromium.
        /// </summary>
        private static string Chromium(string sUrl)
        {
            // Each run gets a new profile folder, so runs share no browser state.
            string sProfile = Path.Combine(Path.GetTempPath(), "chromium" + Guid.NewGuid().ToString("N"));
            // --dump-dom prints the DOM to stdout once the page has loaded. The other flags turn
            // off the GPU, the sandbox and the browser's own background network, update and sync
            // traffic.
            ProcessStartInfo psi = new ProcessStartInfo("chromium", "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking --disable-component-update --disable-sync --user-data-dir=" + sProfile + " --dump-dom \"" + sUrl + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process oBrowser = Process.Start(psi))
            {
                // Stderr is read asynchronously, so a browser writing a lot of it cannot block
                // while stdout is read to the end.
                oBrowser.BeginErrorReadLine();
                string sDom = oBrowser.StandardOutput.ReadToEnd();
                oBrowser.WaitForExit();
                return sDom;
            }
        }
    }
}
