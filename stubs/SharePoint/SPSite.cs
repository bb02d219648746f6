// SharePoint stand-in (not SharePoint): site collections and webs, the request context and the
// security helpers. A new web is provisioned from a plain team site template: one "Documents"
// library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPBasePermissions
    {
        EditListItems = 4,
        DeleteListItems = 8,
        ManagePermissions = 33554432
    }

    public class SPException : Exception
    {
        public SPException(string message)
            : base(message)
        {
        }
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        /// <summary>
        /// The stand-in knows one user only, so the code simply runs.
        /// </summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            secureCode();
        }
    }

    public class SPUser
    {
        private string m_sName;

        internal SPUser(string sName)
        {
            m_sName = sName;
        }

        public string Name
        {
            get { return m_sName; }
        }
    }

    /// <summary>
    /// The stored state of a site collection; SPSite is a handle onto it.
    /// </summary>
    [Serializable]
    internal class SPSiteData
    {
        public Guid ID = Guid.NewGuid();
        public string ServerRelativeUrl;
        public SPWebApplication WebApplication;
        public SPWeb RootWeb;
        public List<SPWeb> AllWebs = new List<SPWeb>();
        public List<SPFeature> Features = new List<SPFeature>();
        public List<ReceiverRegistration> Receivers = new List<ReceiverRegistration>();

        public string Url
        {
            get { return WebApplication.Url + (ServerRelativeUrl == "/" ? "" : ServerRelativeUrl); }
        }
    }

    public class SPSite : IDisposable
    {
        private SPSiteData m_oData;
        private string m_sOpenedPath;

        public SPSite(Guid id)
        {
            m_oData = SPFarm.Local.AllSites().FirstOrDefault(s => s.ID == id);
            if (m_oData == null)
                throw new FileNotFoundException("The site with the id " + id + " could not be found.");
        }

        /// <summary>
        /// Opens the site collection that holds the URL: the longest site path that begins it.
        /// </summary>
        public SPSite(string requestUrl)
        {
            Uri oUri = new Uri(requestUrl);
            string sBase = oUri.GetLeftPart(UriPartial.Authority);
            m_sOpenedPath = Uri.UnescapeDataString(oUri.AbsolutePath);
            m_oData = SPFarm.Local.AllSites()
                .Where(s => string.Equals(s.WebApplication.Url, sBase, StringComparison.OrdinalIgnoreCase) && SPUrl.IsUnder(m_sOpenedPath, s.ServerRelativeUrl))
                .OrderByDescending(s => s.ServerRelativeUrl.Length).FirstOrDefault();
            if (m_oData == null)
                throw new FileNotFoundException("The site " + requestUrl + " could not be found in the Web application.");
        }

        internal SPSite(SPSiteData oData)
        {
            m_oData = oData;
        }

        public Guid ID
        {
            get { return m_oData.ID; }
        }

        public string Url
        {
            get { return m_oData.Url; }
        }

        public string ServerRelativeUrl
        {
            get { return m_oData.ServerRelativeUrl; }
        }

        public Uri PrimaryUri
        {
            get { return new Uri(m_oData.Url); }
        }

        public SPContentDatabase ContentDatabase
        {
            // Always null in this stub, unlike SharePoint, which returns the content database that
            // stores the site collection.
            get { return null; }
        }

        public SPWeb RootWeb
        {
            get { return m_oData.RootWeb; }
        }

        public SPWebCollection AllWebs
        {
            get { return new SPWebCollection(m_oData.AllWebs, null); }
        }

        public SPFeatureCollection Features
        {
            get { return new SPFeatureCollection(m_oData); }
        }

        /// <summary>
        /// The web the site was opened at: the longest web path that begins the URL.
        /// </summary>
        public SPWeb OpenWeb()
        {
            if (m_sOpenedPath == null)
                return RootWeb;
            return m_oData.AllWebs.Where(w => SPUrl.IsUnder(m_sOpenedPath, w.ServerRelativeUrl))
                .OrderByDescending(w => w.ServerRelativeUrl.Length).First();
        }

        public SPWeb OpenWeb(Guid gWebId)
        {
            SPWeb oWeb = m_oData.AllWebs.FirstOrDefault(w => w.ID == gWebId);
            if (oWeb == null)
                throw new FileNotFoundException("The web with the id " + gWebId + " could not be found.");
            return oWeb;
        }

        /// <summary>
        /// Takes a server-relative URL, or one relative to the site collection.
        /// </summary>
        public SPWeb OpenWeb(string strUrl)
        {
            string sPath = strUrl.StartsWith("/") ? strUrl : SPUrl.Combine(m_oData.ServerRelativeUrl, strUrl);
            SPWeb oWeb = m_oData.AllWebs.FirstOrDefault(w => string.Equals(w.ServerRelativeUrl, sPath.TrimEnd('/').Length == 0 ? "/" : sPath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
            if (oWeb == null)
                throw new FileNotFoundException("There is no Web named \"" + strUrl + "\".");
            return oWeb;
        }

        /// <summary>
        /// Releases nothing here, unlike SharePoint, where disposing a site collection frees its
        /// unmanaged request resources.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SPSiteCollection : IEnumerable<SPSite>
    {
        private SPWebApplication m_oApp;

        internal SPSiteCollection(SPWebApplication oApp)
        {
            m_oApp = oApp;
        }

        /// <summary>
        /// Creates a site collection at a server-relative URL, its root web from the team site
        /// template.
        /// </summary>
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            // The owner login and e-mail are ignored, and an existing URL is not checked for,
            // unlike SharePoint, which makes that user the owner and rejects a URL already in use.
            SPSiteData oData = new SPSiteData();
            oData.ServerRelativeUrl = siteUrl.Length > 1 ? siteUrl.TrimEnd('/') : "/";
            oData.WebApplication = m_oApp;
            oData.RootWeb = new SPWeb(oData, null, oData.ServerRelativeUrl, "Team Site", 1033);
            oData.AllWebs.Add(oData.RootWeb);
            m_oApp.SiteData.Add(oData);
            SPFarm.Save();
            return new SPSite(oData);
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return m_oApp.SiteData.Select(s => new SPSite(s)).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public class SPWeb : IDisposable
    {
        private Guid m_gId = Guid.NewGuid();
        private string m_sTitle;
        private string m_sServerRelativeUrl;
        private uint m_iLanguage;
        private SPSiteData m_oSite;
        private SPWeb m_oParentWeb;
        private List<SPWeb> m_lstWebs = new List<SPWeb>();
        internal List<SPList> m_lstLists = new List<SPList>();
        private SPFieldCollection m_oFields;
        private SPContentTypeCollection m_oContentTypes;

        internal SPWeb(SPSiteData oSite, SPWeb oParentWeb, string sServerRelativeUrl, string sTitle, uint iLanguage)
        {
            m_oSite = oSite;
            m_oParentWeb = oParentWeb;
            m_sServerRelativeUrl = sServerRelativeUrl;
            m_sTitle = sTitle;
            m_iLanguage = iLanguage;
            m_oFields = new SPFieldCollection(this);
            m_oContentTypes = new SPContentTypeCollection();
            if (oParentWeb == null)
            {
                m_oContentTypes.Add(new SPContentType("0x01", "Item", this));
                m_oContentTypes.Add(new SPContentType("0x0101", "Document", this));
                m_oContentTypes.Add(new SPContentType("0x0120", "Folder", this));
            }
            // Team site template: one document library.
            m_lstLists.Add(new SPList(this, "Documents", "", SPListTemplateType.DocumentLibrary));
        }

        internal SPSiteData SiteData
        {
            get { return m_oSite; }
        }

        /// <summary>
        /// The root web of the site collection, found without the site (which may still be
        /// under construction).
        /// </summary>
        internal SPWeb TopWeb
        {
            get { return m_oParentWeb == null ? this : m_oParentWeb.TopWeb; }
        }

        public Guid ID
        {
            get { return m_gId; }
        }

        public string Title
        {
            get { return m_sTitle; }
        }

        public string ServerRelativeUrl
        {
            get { return m_sServerRelativeUrl; }
        }

        public string Url
        {
            get { return m_oSite.WebApplication.Url + (m_sServerRelativeUrl == "/" ? "" : m_sServerRelativeUrl); }
        }

        public SPSite Site
        {
            get { return new SPSite(m_oSite); }
        }

        public bool IsRootWeb
        {
            get { return m_oParentWeb == null; }
        }

        public bool Exists
        {
            get { return m_oSite.AllWebs.Contains(this); }
        }

        public uint Language
        {
            get { return m_iLanguage; }
        }

        public CultureInfo Locale
        {
            get { return new CultureInfo((int)m_iLanguage); }
        }

        public bool AllowUnsafeUpdates { get; set; }

        public bool AllowAnonymousAccess
        {
            // Fixed at false in this stub, unlike SharePoint, which reports the web's anonymous
            // access setting.
            get { return false; }
        }

        /// <summary>
        /// The user this machine runs as.
        /// </summary>
        public SPUser CurrentUser
        {
            get { return new SPUser(Environment.UserName); }
        }

        public SPListCollection Lists
        {
            get { return new SPListCollection(this); }
        }

        public SPWebCollection Webs
        {
            get { return new SPWebCollection(m_lstWebs, this); }
        }

        internal List<SPWeb> SubWebs
        {
            get { return m_lstWebs; }
        }

        /// <summary>
        /// The site columns of this web.
        /// </summary>
        public SPFieldCollection Fields
        {
            get { return m_oFields; }
        }

        /// <summary>
        /// The site columns of this web and of its parent webs.
        /// </summary>
        public SPFieldCollection AvailableFields
        {
            get
            {
                List<SPField> lstFields = new List<SPField>();
                for (SPWeb oWeb = this; oWeb != null; oWeb = oWeb.m_oParentWeb)
                    lstFields.AddRange(oWeb.m_oFields.Cast<SPField>());
                return new SPFieldCollection(lstFields);
            }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return m_oContentTypes; }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // Grants every mask in this stub, unlike SharePoint, which checks the mask against the
            // current user's rights on the web.
            return true;
        }

        public SPFile GetFile(Guid uniqueId)
        {
            foreach (SPList oList in m_lstLists)
            {
                SPListItem oItem = oList.AllItems.FirstOrDefault(i => i.UniqueId == uniqueId && i.File != null);
                if (oItem != null)
                    return oItem.File;
            }
            return new SPFile(null, "", null);
        }

        public SPFile GetFile(string strUrl)
        {
            SPFile oFile = FindFileOrFolder(strUrl) as SPFile;
            return oFile ?? new SPFile(null, "", null);
        }

        /// <summary>
        /// Takes an absolute, server-relative or web-relative URL; throws when nothing is there.
        /// </summary>
        public object GetFileOrFolderObject(string strUrl)
        {
            object oResult = FindFileOrFolder(strUrl);
            if (oResult == null)
                throw new FileNotFoundException("File Not Found.", strUrl);
            return oResult;
        }

        private object FindFileOrFolder(string strUrl)
        {
            string sPath = strUrl.Contains("://") ? Uri.UnescapeDataString(new Uri(strUrl).AbsolutePath) : strUrl;
            if (!sPath.StartsWith("/"))
                sPath = SPUrl.Combine(m_sServerRelativeUrl, sPath);
            foreach (SPList oList in m_lstLists)
            {
                string sRoot = oList.RootFolder.ServerRelativeUrl;
                if (string.Equals(sPath, sRoot, StringComparison.OrdinalIgnoreCase))
                    return oList.RootFolder;
                if (SPUrl.IsUnder(sPath, sRoot))
                {
                    SPListItem oItem = oList.FindFile(sPath.Substring(sRoot.Length + 1));
                    if (oItem != null)
                        return oItem.File;
                }
            }
            return null;
        }

        public void Update()
        {
            SPFarm.Save();
        }

        public void Dispose()
        {
        }
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        private List<SPWeb> m_lstWebs;
        private SPWeb m_oParentWeb;

        internal SPWebCollection(List<SPWeb> lstWebs, SPWeb oParentWeb)
        {
            m_lstWebs = lstWebs;
            m_oParentWeb = oParentWeb;
        }

        /// <summary>
        /// Creates a web under the parent web (under the root web for AllWebs) from the team site
        /// template, then raises WebProvisioned.
        /// </summary>
        public SPWeb Add(string strWebUrl, string strTitle, string strDescription, uint nLCID, string strWebTemplate, bool useUniquePermissions, bool bConvertIfThere)
        {
            // The description, template name, unique-permissions flag and convert flag are all
            // ignored. Every web gets the same team site lists, unlike SharePoint, which
            // provisions the web from the named template.
            SPWeb oParent = m_oParentWeb ?? m_lstWebs[0];
            string sUrl = strWebUrl.StartsWith("/") ? strWebUrl : SPUrl.Combine(oParent.ServerRelativeUrl, strWebUrl);
            if (oParent.SiteData.AllWebs.Any(w => string.Equals(w.ServerRelativeUrl, sUrl, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("The Web site address \"" + sUrl + "\" is already in use.");
            SPWeb oWeb = new SPWeb(oParent.SiteData, oParent, sUrl, strTitle, nLCID);
            oParent.SubWebs.Add(oWeb);
            oParent.SiteData.AllWebs.Add(oWeb);
            SPFarm.Save();
            ReceiverRegistration.Raise(oWeb.SiteData, SPEventReceiverType.WebProvisioned, -1, r => ((SPWebEventReceiver)r).WebProvisioned(new SPWebEventProperties(oWeb)));
            return oWeb;
        }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return m_lstWebs.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The site and web of a request: set by a host, or in a web request taken from the request
    /// URL.
    /// </summary>
    public class SPContext
    {
        private static SPContext s_oHostContext;
        private SPWeb m_oWeb;

        private SPContext(SPWeb oWeb)
        {
            m_oWeb = oWeb;
        }

        public static SPContext Current
        {
            get
            {
                HttpContext oHttp = HttpContext.Current;
                if (oHttp == null)
                    return s_oHostContext;
                SPContext oContext = oHttp.Items[typeof(SPContext)] as SPContext;
                if (oContext == null)
                {
                    string sUrl = oHttp.Request.Url.GetLeftPart(UriPartial.Path);
                    foreach (string sMarker in new string[] { "/_layouts/", "/_controltemplates/" })
                    {
                        int i = sUrl.IndexOf(sMarker, StringComparison.OrdinalIgnoreCase);
                        if (i >= 0)
                            sUrl = sUrl.Substring(0, i + 1);
                    }
                    oContext = new SPContext(new SPSite(sUrl).OpenWeb());
                    oHttp.Items[typeof(SPContext)] = oContext;
                }
                return oContext;
            }
            set { s_oHostContext = value; }
        }

        public static SPContext GetContext(SPWeb web)
        {
            return new SPContext(web);
        }

        public SPSite Site
        {
            get { return m_oWeb.Site; }
        }

        public SPWeb Web
        {
            get { return m_oWeb; }
        }
    }

    internal static class SPUrl
    {
        public static string Combine(string sBase, string sLeaf)
        {
            return sBase.TrimEnd('/') + "/" + sLeaf.TrimStart('/');
        }

        /// <summary>
        /// True when sPath is sBase or lies below it.
        /// </summary>
        public static bool IsUnder(string sPath, string sBase)
        {
            if (sBase == "/")
                return sPath.StartsWith("/");
            return string.Equals(sPath, sBase, StringComparison.OrdinalIgnoreCase) || sPath.StartsWith(sBase + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
