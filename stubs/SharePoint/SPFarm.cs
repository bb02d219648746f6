// SharePoint stand-in (not SharePoint): the farm, its web applications, servers, feature
// definitions and timer jobs, held in memory. When the environment variable SPFARM names a file,
// the farm is loaded from it on first use (and again when another process has written it) and is
// written back after every change, so several processes share one farm.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;

namespace Microsoft.SharePoint.Administration
{
    [Serializable]
    public class SPPersistedObject
    {
        private string m_sName;
        private Guid m_gId = Guid.NewGuid();
        private SPPersistedObject m_oParent;

        protected SPPersistedObject()
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent)
        {
            m_sName = name;
            m_oParent = parent;
        }

        public string Name
        {
            get { return m_sName; }
            set { m_sName = value; }
        }

        public Guid Id
        {
            get { return m_gId; }
            set { m_gId = value; }
        }

        public SPPersistedObject Parent
        {
            get { return m_oParent; }
            internal set { m_oParent = value; }
        }

        public virtual void Update()
        {
            SPFarm.Save();
        }

        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            foreach (SPPersistedObject oChild in GetChildren())
            {
                if (oChild is T && oChild.Name == name)
                    return (T)oChild;
            }
            return null;
        }

        internal virtual IEnumerable<SPPersistedObject> GetChildren()
        {
            return new SPPersistedObject[0];
        }
    }

    [Serializable]
    public sealed class SPFarm : SPPersistedObject
    {
        private static SPFarm s_oLocal;
        private static string s_sLoadedFrom;
        private static DateTime s_dtFileWrite;
        private static readonly object s_oLock = new object();

        private Hashtable m_htProperties = new Hashtable();
        private SPFeatureDefinitionCollection m_oFeatureDefinitions = new SPFeatureDefinitionCollection();
        private SPWebService m_oContentService = new SPWebService();
        // Field type name -> "Namespace.Class, Assembly", read from fldtypes files.
        private Dictionary<string, string> m_dictFieldTypes = new Dictionary<string, string>();

        /// <summary>
        /// The farm of this machine; see the file header for SPFARM.
        /// </summary>
        public static SPFarm Local
        {
            get
            {
                lock (s_oLock)
                {
                    string sPath = Environment.GetEnvironmentVariable("SPFARM");
                    if (string.IsNullOrEmpty(sPath))
                        sPath = null;
                    bool bExists = sPath != null && File.Exists(sPath);
                    // This getter never returns null, even with no farm file, since it makes an
                    // empty in-memory farm; SharePoint's SPFarm.Local is null on a machine not
                    // joined to a farm.
                    if (s_oLocal == null || sPath != s_sLoadedFrom || (bExists && File.GetLastWriteTimeUtc(sPath) != s_dtFileWrite))
                    {
                        s_oLocal = new SPFarm();
                        if (bExists)
                        {
                            using (FileStream fs = File.OpenRead(sPath))
                                s_oLocal = (SPFarm)new BinaryFormatter().Deserialize(fs);
                            s_dtFileWrite = File.GetLastWriteTimeUtc(sPath);
                        }
                        s_sLoadedFrom = sPath;
                    }
                    return s_oLocal;
                }
            }
        }

        internal static void Save()
        {
            lock (s_oLock)
            {
                if (s_oLocal == null || s_sLoadedFrom == null)
                    return;
                string sTemp = s_sLoadedFrom + ".tmp";
                using (FileStream fs = File.Create(sTemp))
                    new BinaryFormatter().Serialize(fs, s_oLocal);
                if (File.Exists(s_sLoadedFrom))
                    File.Replace(sTemp, s_sLoadedFrom, null);
                else
                    File.Move(sTemp, s_sLoadedFrom);
                s_dtFileWrite = File.GetLastWriteTimeUtc(s_sLoadedFrom);
            }
        }

        public Hashtable Properties
        {
            get { return m_htProperties; }
        }

        public IEnumerable<SPServer> Servers
        {
            // A single server named after this machine, created anew on each get; SharePoint lists
            // every server in the farm.
            get { return new SPServer[] { new SPServer(Environment.MachineName) }; }
        }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return m_oFeatureDefinitions; }
        }

        internal SPWebService ContentService
        {
            get { return m_oContentService; }
        }

        /// <summary>
        /// Stand-in for the hive's TEMPLATE\XML folder: registers the field types of one fldtypes file.
        /// </summary>
        public void InstallFieldTypes(string fldTypesXmlPath)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(fldTypesXmlPath);
            foreach (XmlElement xeType in xd.DocumentElement.ChildNodes.OfType<XmlElement>())
            {
                string sName = null, sClass = null;
                foreach (XmlElement xeField in xeType.ChildNodes.OfType<XmlElement>())
                {
                    if (xeField.GetAttribute("Name") == "TypeName") sName = xeField.InnerText.Trim();
                    if (xeField.GetAttribute("Name") == "FieldTypeClass") sClass = xeField.InnerText.Trim();
                }
                if (sName != null && sClass != null)
                    m_dictFieldTypes[sName] = sClass;
            }
            Update();
        }

        internal Type GetFieldTypeClass(string sTypeName)
        {
            string sClass;
            if (!m_dictFieldTypes.TryGetValue(sTypeName, out sClass))
                return null;
            string[] parts = sClass.Split(new char[] { ',' }, 2);
            return Type.GetType(parts[0].Trim() + ", " + parts[1].Trim(), true);
        }

        internal IEnumerable<SPSiteData> AllSites()
        {
            foreach (SPWebApplication oApp in m_oContentService.WebApplications)
                foreach (SPSiteData oSite in oApp.SiteData)
                    yield return oSite;
        }
    }

    [Serializable]
    public class SPServer : SPPersistedObject
    {
        internal SPServer(string name)
            : base(name, null)
        {
        }
    }

    [Serializable]
    public class SPService : SPPersistedObject
    {
    }

    /// <summary>
    /// The content service; holds the farm's web applications.
    /// </summary>
    [Serializable]
    public sealed class SPWebService : SPService
    {
        private SPWebApplicationCollection m_oWebApplications = new SPWebApplicationCollection();

        public static SPWebService ContentService
        {
            get { return SPFarm.Local.ContentService; }
        }

        public SPWebApplicationCollection WebApplications
        {
            get { return m_oWebApplications; }
        }
    }

    [Serializable]
    public sealed class SPWebApplicationCollection : IEnumerable<SPWebApplication>
    {
        private List<SPWebApplication> m_lstApps = new List<SPWebApplication>();

        /// <summary>
        /// Stand-in for creating a web application: one zone, at the given URL.
        /// </summary>
        public SPWebApplication Add(Uri url)
        {
            SPWebApplication oApp = new SPWebApplication(url);
            m_lstApps.Add(oApp);
            SPFarm.Save();
            return oApp;
        }

        public IEnumerator<SPWebApplication> GetEnumerator()
        {
            return m_lstApps.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public sealed class SPWebApplication : SPPersistedObject
    {
        private string m_sUrl;
        private List<SPSiteData> m_lstSites = new List<SPSiteData>();
        private SPJobDefinitionCollection m_oJobs;

        internal SPWebApplication(Uri url)
            : base(url.Authority, SPFarm.Local)
        {
            m_sUrl = url.GetLeftPart(UriPartial.Authority);
            m_oJobs = new SPJobDefinitionCollection(this);
        }

        /// <summary>
        /// Scheme and authority, without a trailing slash.
        /// </summary>
        internal string Url
        {
            get { return m_sUrl; }
        }

        internal List<SPSiteData> SiteData
        {
            get { return m_lstSites; }
        }

        public SPSiteCollection Sites
        {
            get { return new SPSiteCollection(this); }
        }

        public SPJobDefinitionCollection JobDefinitions
        {
            get { return m_oJobs; }
        }

        internal override IEnumerable<SPPersistedObject> GetChildren()
        {
            foreach (SPJobDefinition oJob in m_oJobs)
                yield return oJob;
        }
    }

    public enum SPJobLockType
    {
        None,
        ContentDatabase,
        Job
    }

    /// <summary>
    /// A timer job. Update stores it under its web application; the host's timer service runs
    /// Execute.
    /// </summary>
    public class SPJobDefinition : SPPersistedObject
    {
        private string m_sTitle;

        public SPJobDefinition()
        {
        }

        /// <summary>
        /// Both job constructors drop the server and lockType arguments, so a job here has no
        /// Server or LockType, unlike SharePoint, where these arguments set them.
        /// </summary>
        public SPJobDefinition(string name, SPService service, SPServer server, SPJobLockType lockType)
            : base(name, service)
        {
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication)
        {
        }

        public string Title
        {
            get { return m_sTitle ?? Name; }
            set { m_sTitle = value; }
        }

        public virtual string Description
        {
            get { return ""; }
        }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        public override void Update()
        {
            SPWebApplication oApp = Parent as SPWebApplication;
            if (oApp != null)
                oApp.JobDefinitions.Store(this);
            base.Update();
        }
    }

    /// <summary>
    /// The jobs are project classes and not serializable: they are kept as type name plus state and
    /// created again through their parameterless constructor on load.
    /// </summary>
    [Serializable]
    public sealed class SPJobDefinitionCollection : IEnumerable<SPJobDefinition>
    {
        [Serializable]
        private class JobState
        {
            public string TypeName;
            public string Name;
            public string Title;
            public Guid Id;
        }

        private SPWebApplication m_oApp;
        private List<JobState> m_lstStates = new List<JobState>();
        [NonSerialized]
        private List<SPJobDefinition> m_lstJobs;

        internal SPJobDefinitionCollection(SPWebApplication oApp)
        {
            m_oApp = oApp;
            m_lstJobs = new List<SPJobDefinition>();
        }

        private List<SPJobDefinition> Jobs
        {
            get
            {
                if (m_lstJobs == null)
                {
                    m_lstJobs = new List<SPJobDefinition>();
                    foreach (JobState oState in m_lstStates)
                    {
                        SPJobDefinition oJob = (SPJobDefinition)Activator.CreateInstance(Type.GetType(oState.TypeName, true), true);
                        oJob.Name = oState.Name;
                        oJob.Title = oState.Title;
                        oJob.Id = oState.Id;
                        oJob.Parent = m_oApp;
                        m_lstJobs.Add(oJob);
                    }
                }
                return m_lstJobs;
            }
        }

        internal void Store(SPJobDefinition oJob)
        {
            Jobs.RemoveAll(j => j.Name == oJob.Name);
            Jobs.Add(oJob);
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            List<SPJobDefinition> lstJobs = Jobs;
            m_lstStates = new List<JobState>();
            foreach (SPJobDefinition oJob in lstJobs)
            {
                Type t = oJob.GetType();
                // Only type, name, title and id are kept, so after a reload any other field of a
                // job subclass is back at its constructor value; SharePoint keeps fields marked
                // [Persisted].
                m_lstStates.Add(new JobState { TypeName = t.FullName + ", " + t.Assembly.GetName().Name, Name = oJob.Name, Title = oJob.Title, Id = oJob.Id });
            }
        }

        public IEnumerator<SPJobDefinition> GetEnumerator()
        {
            return new List<SPJobDefinition>(Jobs).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// The content database; nothing here reaches it.
    /// </summary>
    public class SPContentDatabase
    {
    }
}
