// SharePoint stand-in (not SharePoint): feature definitions installed from Feature.xml and its
// element manifests, feature activation on a site collection, and the event receivers that the
// active features register. Events are raised synchronously, each to a new receiver instance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint.Administration
{
    [Serializable]
    public class SPFeatureDefinition
    {
        internal Guid m_gId;
        internal string m_sDisplayName;
        internal string m_sReceiverClass;
        internal List<ReceiverRegistration> m_lstReceivers = new List<ReceiverRegistration>();

        public Guid Id
        {
            get { return m_gId; }
        }

        /// <summary>
        /// The name of the folder the feature is deployed to.
        /// </summary>
        public string DisplayName
        {
            get { return m_sDisplayName; }
        }
    }

    [Serializable]
    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private List<SPFeatureDefinition> m_lstDefinitions = new List<SPFeatureDefinition>();

        public SPFeatureDefinition this[Guid featureId]
        {
            get { return m_lstDefinitions.FirstOrDefault(d => d.Id == featureId); }
        }

        /// <summary>
        /// Stand-in for deploying a feature folder: installs the feature that a Feature.xml
        /// describes, with the receivers of its element manifests, under its deployed folder name.
        /// </summary>
        public SPFeatureDefinition Add(string featureXmlPath, string deployedFolderName)
        {
            XmlDocument xd = new XmlDocument();
            xd.Load(featureXmlPath);
            XmlElement xeFeature = xd.DocumentElement;
            SPFeatureDefinition oDef = new SPFeatureDefinition();
            oDef.m_gId = new Guid(xeFeature.GetAttribute("Id"));
            oDef.m_sDisplayName = deployedFolderName;
            if (xeFeature.GetAttribute("ReceiverClass") != "")
                oDef.m_sReceiverClass = xeFeature.GetAttribute("ReceiverClass") + ", " + xeFeature.GetAttribute("ReceiverAssembly");

            foreach (XmlElement xeManifest in xd.GetElementsByTagName("ElementManifest"))
            {
                XmlDocument xdElements = new XmlDocument();
                xdElements.Load(Path.Combine(Path.GetDirectoryName(featureXmlPath), xeManifest.GetAttribute("Location")));
                foreach (XmlElement xeReceivers in xdElements.GetElementsByTagName("Receivers"))
                {
                    string sTemplate = xeReceivers.GetAttribute("ListTemplateId");
                    foreach (XmlElement xeReceiver in xeReceivers.GetElementsByTagName("Receiver"))
                    {
                        ReceiverRegistration oReg = new ReceiverRegistration();
                        oReg.ListTemplateId = sTemplate == "" ? -1 : int.Parse(sTemplate);
                        // Only Type, Class and Assembly are read from a receiver, so elements such
                        // as SequenceNumber and Synchronization are ignored and receivers fire in
                        // registration order; SharePoint orders them by SequenceNumber.
                        oReg.Type = (SPEventReceiverType)Enum.Parse(typeof(SPEventReceiverType), xeReceiver["Type"].InnerText.Trim());
                        oReg.Class = xeReceiver["Class"].InnerText.Trim() + ", " + xeReceiver["Assembly"].InnerText.Trim();
                        oDef.m_lstReceivers.Add(oReg);
                    }
                }
            }

            m_lstDefinitions.RemoveAll(d => d.Id == oDef.Id);
            m_lstDefinitions.Add(oDef);
            SPFarm.Save();
            return oDef;
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            return m_lstDefinitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>
    /// These members are numbered from 0 in declaration order, while SharePoint's enum gives them
    /// other values (ItemDeleting is 3 there), so only the names match.
    /// </summary>
    public enum SPEventReceiverType
    {
        ItemDeleting,
        ItemAdded,
        ItemUpdated,
        ListAdded,
        WebProvisioned
    }

    /// <summary>
    /// One receiver that an active feature registered on a site collection.
    /// </summary>
    [Serializable]
    internal class ReceiverRegistration
    {
        public Guid FeatureId;
        public int ListTemplateId;
        public SPEventReceiverType Type;
        public string Class;

        public ReceiverRegistration CopyFor(Guid gFeatureId)
        {
            ReceiverRegistration oCopy = (ReceiverRegistration)MemberwiseClone();
            oCopy.FeatureId = gFeatureId;
            return oCopy;
        }

        /// <summary>
        /// Raises an event of the given type to the receivers of the site collection that match
        /// the list template (-1: events without a list).
        /// </summary>
        internal static void Raise(SPSiteData oSite, SPEventReceiverType type, int iListTemplate, Action<object> fire)
        {
            if (!SPEventReceiverBase.FiringEnabled)
                return;
            foreach (ReceiverRegistration oReg in oSite.Receivers.ToList())
            {
                if (oReg.Type == type && (oReg.ListTemplateId == -1 || oReg.ListTemplateId == iListTemplate))
                    fire(Activator.CreateInstance(System.Type.GetType(oReg.Class, true)));
            }
        }
    }

    [Serializable]
    public class SPFeature
    {
        private SPFeatureDefinition m_oDefinition;
        private SPSiteData m_oSite;

        internal SPFeature(SPFeatureDefinition oDefinition, SPSiteData oSite)
        {
            m_oDefinition = oDefinition;
            m_oSite = oSite;
        }

        public Guid DefinitionId
        {
            get { return m_oDefinition.Id; }
        }

        /// <summary>
        /// The site collection of a site-scoped feature.
        /// </summary>
        public object Parent
        {
            get { return new SPSite(m_oSite); }
        }
    }

    public class SPFeatureCollection
    {
        private SPSiteData m_oSite;

        internal SPFeatureCollection(SPSiteData oSite)
        {
            m_oSite = oSite;
        }

        public int Count
        {
            get { return m_oSite.Features.Count; }
        }

        public SPFeature this[Guid featureId]
        {
            get { return m_oSite.Features.FirstOrDefault(f => f.DefinitionId == featureId); }
        }

        /// <summary>
        /// Activates the feature: registers its receivers, then calls its FeatureActivated. An
        /// exception there undoes the activation.
        /// </summary>
        public SPFeature Add(Guid featureId)
        {
            SPFeatureDefinition oDef = SPFarm.Local.FeatureDefinitions[featureId];
            if (oDef == null)
                throw new SPException("Feature with Id '" + featureId + "' is not installed in this farm, and cannot be added to this scope.");
            if (this[featureId] != null)
                throw new SPException("Feature '" + featureId + "' is already activated at scope '" + m_oSite.Url + "'.");

            SPFeature oFeature = new SPFeature(oDef, m_oSite);
            m_oSite.Features.Add(oFeature);
            m_oSite.Receivers.AddRange(oDef.m_lstReceivers.Select(r => r.CopyFor(featureId)));
            try
            {
                if (oDef.m_sReceiverClass != null)
                {
                    SPFeatureReceiver oReceiver = (SPFeatureReceiver)Activator.CreateInstance(Type.GetType(oDef.m_sReceiverClass, true));
                    oReceiver.FeatureActivated(new SPFeatureReceiverProperties(oFeature));
                }
            }
            catch
            {
                Remove(featureId);
                throw;
            }
            SPFarm.Save();
            return oFeature;
        }

        public void Remove(Guid featureId)
        {
            // No feature receiver is called on removal; SharePoint calls FeatureDeactivating
            // first, and the SPFeatureReceiver of this stub does not even declare it.
            m_oSite.Features.RemoveAll(f => f.DefinitionId == featureId);
            m_oSite.Receivers.RemoveAll(r => r.FeatureId == featureId);
            SPFarm.Save();
        }
    }

    public class SPFeatureReceiverProperties
    {
        private SPFeature m_oFeature;

        internal SPFeatureReceiverProperties(SPFeature oFeature)
        {
            m_oFeature = oFeature;
        }

        public SPFeature Feature
        {
            get { return m_oFeature; }
        }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }
    }

    public class SPEventReceiverBase
    {
        // SharePoint's switch is per thread.
        [ThreadStatic]
        private static bool s_bDisabled;

        internal static bool FiringEnabled
        {
            get { return !s_bDisabled; }
        }

        protected bool EventFiringEnabled
        {
            get { return !s_bDisabled; }
            set { s_bDisabled = !value; }
        }
    }

    public class SPItemEventProperties
    {
        private SPListItem m_oItem;
        private bool m_bVersionless;

        internal SPItemEventProperties(SPListItem oItem, bool bVersionless)
        {
            m_oItem = oItem;
            m_bVersionless = bVersionless;
        }

        public SPListItem ListItem
        {
            get { return m_oItem; }
        }

        public bool Versionless
        {
            get { return m_bVersionless; }
        }
    }

    public class SPItemEventReceiver : SPEventReceiverBase
    {
        public virtual void ItemAdded(SPItemEventProperties properties)
        {
        }

        public virtual void ItemUpdated(SPItemEventProperties properties)
        {
        }

        public virtual void ItemDeleting(SPItemEventProperties properties)
        {
        }
    }

    public class SPListEventProperties
    {
        private SPList m_oList;

        internal SPListEventProperties(SPList oList)
        {
            m_oList = oList;
        }

        public SPList List
        {
            get { return m_oList; }
        }

        public Guid ListId
        {
            get { return m_oList.ID; }
        }

        public Guid WebId
        {
            get { return m_oList.ParentWeb.ID; }
        }

        public Guid SiteId
        {
            get { return m_oList.ParentWeb.Site.ID; }
        }
    }

    public class SPListEventReceiver : SPEventReceiverBase
    {
        public virtual void ListAdded(SPListEventProperties properties)
        {
        }
    }

    public class SPWebEventProperties
    {
        private SPWeb m_oWeb;

        internal SPWebEventProperties(SPWeb oWeb)
        {
            m_oWeb = oWeb;
        }

        public Guid WebId
        {
            get { return m_oWeb.ID; }
        }

        public Guid SiteId
        {
            get { return m_oWeb.Site.ID; }
        }
    }

    public class SPWebEventReceiver : SPEventReceiverBase
    {
        public virtual void WebProvisioned(SPWebEventProperties properties)
        {
        }
    }
}
