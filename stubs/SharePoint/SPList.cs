// SharePoint stand-in (not SharePoint): lists, items, files, folders, views and CAML queries.
// Adding, updating and deleting items raise the item events of the active features.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Keeps lists, items, files and views in memory and calls SPFarm.Save after each change. Item
    /// IDs come from a per-list counter. Item Update gives an unsaved item its ID and Created and
    /// Modified stamps, adds it to the list, saves, and then raises ItemAdded or ItemUpdated
    /// through ReceiverRegistration for the list's template. GetItems filters with a small CAML
    /// subset and pages by a p_ID position. File adds find an existing item by leaf name, ignoring
    /// case, or create a new one that holds the bytes.
    /// </summary>
    public enum SPListTemplateType
    {
        GenericList = 100,
        DocumentLibrary = 101
    }

    public enum SPBaseType
    {
        GenericList = 0,
        DocumentLibrary = 1
    }

    public enum SPFileSystemObjectType
    {
        Invalid = -1,
        File = 0,
        Folder = 1
    }

    public enum SPFileLevel
    {
        Published = 1,
        Draft = 2,
        Checkout = 255
    }

    public enum SPOpenBinaryOptions
    {
        None = 0,
        SkipVirusScan = 1
    }

    public enum SPListExperience
    {
        Auto = 0,
        NewExperience = 1,
        ClassicExperience = 2
    }

    [Serializable]
    public class SPList
    {
        private Guid m_gId = Guid.NewGuid();
        private string m_sTitle;
        private SPListTemplateType m_eTemplate;
        private SPWeb m_oWeb;
        private SPFieldCollection m_oFields;
        private List<SPListItem> m_lstItems = new List<SPListItem>();
        private int m_iLastId;
        private SPFolder m_oRootFolder;
        private List<SPView> m_lstViews = new List<SPView>();
        private SPContentTypeCollection m_oContentTypes = new SPContentTypeCollection();

        internal SPList(SPWeb oWeb, string sTitle, string sDescription, SPListTemplateType eTemplate)
        {
            m_oWeb = oWeb;
            // The description argument is dropped in this stub, unlike SharePoint, which stores it
            // as the list's Description.
            m_sTitle = sTitle;
            m_eTemplate = eTemplate;
            bool bLibrary = eTemplate == SPListTemplateType.DocumentLibrary;
            string sUrlName = new string(sTitle.Where(char.IsLetterOrDigit).ToArray());
            m_oRootFolder = new SPFolder(this, SPUrl.Combine(oWeb.ServerRelativeUrl, bLibrary ? sUrlName : "Lists/" + sUrlName));
            m_oFields = new SPFieldCollection((SPWeb)null);
            m_oFields.AddBuiltIn("<Field ID=\"{fa564e0f-0c70-4ab9-b863-0177e6ddd247}\" Type=\"Text\" Name=\"Title\" StaticName=\"Title\" DisplayName=\"Title\" />");
            m_oFields.AddBuiltIn("<Field ID=\"{1d22ea11-1e32-424e-89ab-9fedbadb6ce1}\" Type=\"Counter\" Name=\"ID\" StaticName=\"ID\" DisplayName=\"ID\" ReadOnly=\"TRUE\" />");
            m_oFields.AddBuiltIn("<Field ID=\"{8c06beca-0777-48f7-91c7-6da68bc07b69}\" Type=\"DateTime\" Name=\"Created\" StaticName=\"Created\" DisplayName=\"Created\" ReadOnly=\"TRUE\" />");
            m_oFields.AddBuiltIn("<Field ID=\"{28cf69c5-fa48-462a-b5cd-27b6f9d2bd5f}\" Type=\"DateTime\" Name=\"Modified\" StaticName=\"Modified\" DisplayName=\"Modified\" ReadOnly=\"TRUE\" />");
            SPContentType oParentType = oWeb.TopWeb.ContentTypes[new SPContentTypeId(bLibrary ? "0x0101" : "0x01")];
            m_oContentTypes.Add(new SPContentType(oParentType.Id + "00" + m_gId.ToString("N").ToUpperInvariant(), oParentType.Name, oWeb));
            if (bLibrary)
            {
                m_oFields.AddBuiltIn("<Field ID=\"{8553196d-ec8d-4564-9861-3dbe931050c8}\" Type=\"File\" Name=\"FileLeafRef\" StaticName=\"FileLeafRef\" DisplayName=\"Name\" Required=\"TRUE\" />");
                m_oFields.AddBuiltIn("<Field ID=\"{081c6e4c-5c14-4f20-b23e-1a71ceb6a67c}\" Type=\"Computed\" Name=\"DocIcon\" StaticName=\"DocIcon\" DisplayName=\"Type\" ReadOnly=\"TRUE\" />");
                m_lstViews.Add(new SPView("All Documents", "HTML", "DocIcon", "FileLeafRef", "Modified"));
            }
            else
                m_lstViews.Add(new SPView("All Items", "HTML", "Title"));
        }

        public Guid ID
        {
            get { return m_gId; }
        }

        public string Title
        {
            get { return m_sTitle; }
        }

        public bool Hidden { get; set; }

        public SPListExperience ListExperienceOptions { get; set; }

        public SPListTemplateType BaseTemplate
        {
            get { return m_eTemplate; }
        }

        public SPBaseType BaseType
        {
            get { return m_eTemplate == SPListTemplateType.DocumentLibrary ? SPBaseType.DocumentLibrary : SPBaseType.GenericList; }
        }

        public SPWeb ParentWeb
        {
            get { return m_oWeb; }
        }

        public SPFieldCollection Fields
        {
            get { return m_oFields; }
        }

        public SPFolder RootFolder
        {
            get { return m_oRootFolder; }
        }

        public SPContentTypeCollection ContentTypes
        {
            get { return m_oContentTypes; }
        }

        public SPViewCollection Views
        {
            get { return new SPViewCollection(m_lstViews); }
        }

        public SPView DefaultView
        {
            get { return m_lstViews[0]; }
        }

        public int ItemCount
        {
            get { return m_lstItems.Count; }
        }

        internal List<SPListItem> AllItems
        {
            get { return m_lstItems; }
        }

        public SPListItemCollection Items
        {
            get { return new SPListItemCollection(this, m_lstItems.ToList(), null); }
        }

        internal SPListItem FindFile(string sLeafName)
        {
            return m_lstItems.FirstOrDefault(i => i.File != null && string.Equals(i.File.Name, sLeafName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Evaluates the query's Where (And, Eq, IsNotNull) and pages by RowLimit in ID order.
        /// </summary>
        public SPListItemCollection GetItems(SPQuery query)
        {
            XmlDocument xd = new XmlDocument();
            XmlElement xeWhere = null;
            int iRowLimit = 0;
            if (!string.IsNullOrEmpty(query.ViewXml))
            {
                xd.LoadXml(query.ViewXml);
                xeWhere = xd.SelectSingleNode("/View/Query/Where") as XmlElement;
                XmlNode xnLimit = xd.SelectSingleNode("/View/RowLimit");
                if (xnLimit != null)
                    iRowLimit = int.Parse(xnLimit.InnerText.Trim());
            }
            if (!string.IsNullOrEmpty(query.Query))
            {
                xd.LoadXml("<Query>" + query.Query + "</Query>");
                xeWhere = xd.DocumentElement["Where"];
            }

            int iAfterId = query.ListItemCollectionPosition == null ? 0 : query.ListItemCollectionPosition.LastId;
            List<SPListItem> lstMatch = m_lstItems.Where(i => i.ID > iAfterId && (xeWhere == null || Matches(i, FirstElement(xeWhere)))).ToList();
            SPListItemCollectionPosition oNext = null;
            if (iRowLimit > 0 && lstMatch.Count > iRowLimit)
            {
                lstMatch = lstMatch.Take(iRowLimit).ToList();
                oNext = new SPListItemCollectionPosition("Paged=TRUE&p_ID=" + lstMatch[iRowLimit - 1].ID);
            }
            return new SPListItemCollection(this, lstMatch, oNext);
        }

        private static XmlElement FirstElement(XmlElement xe)
        {
            return xe.ChildNodes.OfType<XmlElement>().First();
        }

        private bool Matches(SPListItem oItem, XmlElement xe)
        {
            List<XmlElement> lstChildren = xe.ChildNodes.OfType<XmlElement>().ToList();
            switch (xe.Name)
            {
                case "And":
                    return Matches(oItem, lstChildren[0]) && Matches(oItem, lstChildren[1]);
                case "Eq":
                    object oValue = oItem[lstChildren[0].GetAttribute("Name")];
                    // Eq compares the stored value's ToString with the Value text, ignoring the
                    // Value Type attribute, while SharePoint compares typed values.
                    return oValue != null && oValue.ToString() == xe["Value"].InnerText;
                case "IsNotNull":
                    object oField = oItem[lstChildren[0].GetAttribute("Name")];
                    return oField != null && oField.ToString() != "";
                default:
                    // Any CAML operator other than And, Eq or IsNotNull throws here. SharePoint
                    // also supports Neq, Lt, Gt, Contains, Or and others. OrderBy and ViewFields
                    // are never read, so results stay in insertion order.
                    throw new SPException("The CAML element " + xe.Name + " is not supported by the SharePoint stand-in.");
            }
        }

        internal int NextId()
        {
            return ++m_iLastId;
        }

        public void Update()
        {
            SPFarm.Save();
        }

        public void Delete()
        {
            m_oWeb.m_lstLists.Remove(this);
            SPFarm.Save();
        }
    }

    public class SPListCollection : IEnumerable<SPList>
    {
        private SPWeb m_oWeb;

        internal SPListCollection(SPWeb oWeb)
        {
            m_oWeb = oWeb;
        }

        public int Count
        {
            get { return m_oWeb.m_lstLists.Count; }
        }

        public SPList this[int index]
        {
            get { return m_oWeb.m_lstLists[index]; }
        }

        public SPList this[Guid uniqueID]
        {
            get
            {
                SPList oList = m_oWeb.m_lstLists.FirstOrDefault(l => l.ID == uniqueID);
                if (oList == null)
                    throw new ArgumentException("List does not exist.");
                return oList;
            }
        }

        public SPList TryGetList(string listTitle)
        {
            return m_oWeb.m_lstLists.FirstOrDefault(l => string.Equals(l.Title, listTitle, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Creates the list, then raises ListAdded. Its URL is the title without spaces, and must
        /// be free.
        /// </summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList oList = new SPList(m_oWeb, title, description, templateType);
            if (TryGetList(title) != null || m_oWeb.m_lstLists.Any(l => string.Equals(l.RootFolder.ServerRelativeUrl, oList.RootFolder.ServerRelativeUrl, StringComparison.OrdinalIgnoreCase)))
                throw new SPException("A list, survey, discussion board, or document library with the specified title already exists in this Web site.");
            m_oWeb.m_lstLists.Add(oList);
            SPFarm.Save();
            ReceiverRegistration.Raise(m_oWeb.SiteData, SPEventReceiverType.ListAdded, (int)templateType, r => ((SPListEventReceiver)r).ListAdded(new SPListEventProperties(oList)));
            return oList.ID;
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            return m_oWeb.m_lstLists.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    [Serializable]
    public abstract class SPItem
    {
        public abstract SPFieldCollection Fields { get; }

        public abstract object this[string fieldName] { get; set; }
    }

    [Serializable]
    public class SPListItem : SPItem
    {
        private SPList m_oList;
        private int m_iId;
        private Guid m_gUniqueId = Guid.NewGuid();
        private SPFileSystemObjectType m_eType;
        private SPFile m_oFile;
        private Dictionary<string, object> m_dictValues = new Dictionary<string, object>();

        internal SPListItem(SPList oList, SPFileSystemObjectType eType)
        {
            m_oList = oList;
            m_eType = eType;
        }

        public int ID
        {
            get { return m_iId; }
        }

        public Guid UniqueId
        {
            get { return m_gUniqueId; }
        }

        public SPList ParentList
        {
            get { return m_oList; }
        }

        public SPWeb Web
        {
            get { return m_oList.ParentWeb; }
        }

        public override SPFieldCollection Fields
        {
            get { return m_oList.Fields; }
        }

        public SPFileSystemObjectType FileSystemObjectType
        {
            get { return m_eType; }
        }

        public SPFile File
        {
            get { return m_oFile; }
            internal set { m_oFile = value; }
        }

        /// <summary>
        /// The stand-in keeps no drafts: every item is at the published level.
        /// </summary>
        public SPFileLevel Level
        {
            get { return SPFileLevel.Published; }
        }

        /// <summary>
        /// By internal or display name; throws for a field the list does not have.
        /// </summary>
        public override object this[string fieldName]
        {
            get { return GetValue(Fields.GetField(fieldName).InternalName); }
            set { m_dictValues[Fields.GetField(fieldName).InternalName] = value; }
        }

        public object this[Guid fieldId]
        {
            get { return GetValue(Fields[fieldId].InternalName); }
            set { m_dictValues[Fields[fieldId].InternalName] = value; }
        }

        private object GetValue(string sInternalName)
        {
            switch (sInternalName)
            {
                case "ID":
                    return m_iId;
                case "DocIcon":
                    string sExtension = m_oFile == null ? "" : Path.GetExtension(m_oFile.Name);
                    return sExtension.Length > 1 ? sExtension.Substring(1).ToLowerInvariant() : null;
                default:
                    object oValue;
                    return m_dictValues.TryGetValue(sInternalName, out oValue) ? oValue : null;
            }
        }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // Every permission check passes in this stub, whereas SharePoint checks the current
            // user's rights on the item.
            return true;
        }

        /// <summary>
        /// Adds a new item (raising ItemAdded), or saves a changed one (raising ItemUpdated).
        /// </summary>
        public void Update()
        {
            m_dictValues["Modified"] = DateTime.Now;
            Save(false);
        }

        /// <summary>
        /// Saves without touching Modified; ItemUpdated is raised as versionless.
        /// </summary>
        public void SystemUpdate()
        {
            Save(true);
        }

        public void SystemUpdate(bool incrementListItemVersion)
        {
            // The incrementListItemVersion argument is ignored; SharePoint uses it to decide
            // whether a new version is created.
            Save(true);
        }

        private void Save(bool bVersionless)
        {
            SPEventReceiverType eEvent = SPEventReceiverType.ItemUpdated;
            if (m_iId == 0)
            {
                m_iId = m_oList.NextId();
                m_dictValues["Created"] = DateTime.Now;
                m_dictValues["Modified"] = DateTime.Now;
                m_oList.AllItems.Add(this);
                eEvent = SPEventReceiverType.ItemAdded;
            }
            SPFarm.Save();
            Raise(eEvent, bVersionless);
        }

        /// <summary>
        /// Raises ItemDeleting, then removes the item and its file.
        /// </summary>
        public void Delete()
        {
            Raise(SPEventReceiverType.ItemDeleting, false);
            // After ItemDeleting, SharePoint also raises ItemDeleted; this stub raises only
            // ItemDeleting.
            m_oList.AllItems.Remove(this);
            SPFarm.Save();
        }

        private void Raise(SPEventReceiverType eEvent, bool bVersionless)
        {
            ReceiverRegistration.Raise(m_oList.ParentWeb.SiteData, eEvent, (int)m_oList.BaseTemplate, r =>
            {
                SPItemEventReceiver oReceiver = (SPItemEventReceiver)r;
                SPItemEventProperties oProperties = new SPItemEventProperties(this, bVersionless);
                if (eEvent == SPEventReceiverType.ItemAdded) oReceiver.ItemAdded(oProperties);
                else if (eEvent == SPEventReceiverType.ItemUpdated) oReceiver.ItemUpdated(oProperties);
                else oReceiver.ItemDeleting(oProperties);
            });
        }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        private SPList m_oList;
        private List<SPListItem> m_lstItems;
        private SPListItemCollectionPosition m_oPosition;

        internal SPListItemCollection(SPList oList, List<SPListItem> lstItems, SPListItemCollectionPosition oPosition)
        {
            m_oList = oList;
            m_lstItems = lstItems;
            m_oPosition = oPosition;
        }

        public int Count
        {
            get { return m_lstItems.Count; }
        }

        public SPListItem this[int index]
        {
            get { return m_lstItems[index]; }
        }

        /// <summary>
        /// Where the next page starts, or null after the last page.
        /// </summary>
        public SPListItemCollectionPosition ListItemCollectionPosition
        {
            get { return m_oPosition; }
        }

        public SPListItem GetItemById(int id)
        {
            SPListItem oItem = m_oList.AllItems.FirstOrDefault(i => i.ID == id);
            if (oItem == null)
                throw new ArgumentException("Item does not exist. It may have been deleted by another user.");
            return oItem;
        }

        /// <summary>
        /// A new item; it joins the list on Update.
        /// </summary>
        public SPListItem Add()
        {
            return new SPListItem(m_oList, SPFileSystemObjectType.File);
        }

        /// <summary>
        /// A new file or folder item in the root folder; it joins the list on Update.
        /// </summary>
        public SPListItem Add(string folderUrl, SPFileSystemObjectType underlyingObjectType, string leafName)
        {
            // folderUrl is ignored and the item stays in the list root, unlike SharePoint, which
            // creates it under that folder.
            SPListItem oItem = new SPListItem(m_oList, underlyingObjectType);
            if (m_oList.BaseType == SPBaseType.DocumentLibrary)
                oItem["FileLeafRef"] = leafName;
            else
                oItem["Title"] = leafName;
            return oItem;
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            return m_lstItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPListItemCollectionPosition
    {
        private string m_sPagingInfo;

        public SPListItemCollectionPosition(string pagingInfo)
        {
            m_sPagingInfo = pagingInfo;
        }

        internal int LastId
        {
            get { return int.Parse(System.Web.HttpUtility.ParseQueryString(m_sPagingInfo)["p_ID"] ?? "0"); }
        }
    }

    public class SPQuery
    {
        public string Query { get; set; }

        public string ViewXml { get; set; }

        public string ViewAttributes { get; set; }

        public SPListItemCollectionPosition ListItemCollectionPosition { get; set; }
    }

    [Serializable]
    public class SPFolder
    {
        private SPList m_oList;
        private string m_sServerRelativeUrl;

        internal SPFolder(SPList oList, string sServerRelativeUrl)
        {
            m_oList = oList;
            m_sServerRelativeUrl = sServerRelativeUrl;
        }

        public string ServerRelativeUrl
        {
            get { return m_sServerRelativeUrl; }
        }

        public SPFileCollection Files
        {
            get { return new SPFileCollection(m_oList); }
        }
    }

    [Serializable]
    public class SPFile
    {
        private SPListItem m_oItem;
        private string m_sName;
        private byte[] m_abContent;

        internal SPFile(SPListItem oItem, string sName, byte[] abContent)
        {
            m_oItem = oItem;
            m_sName = sName;
            m_abContent = abContent;
        }

        public bool Exists
        {
            get { return m_oItem != null && m_oItem.ParentList.AllItems.Contains(m_oItem); }
        }

        public string Name
        {
            get { return m_sName; }
        }

        public string ServerRelativeUrl
        {
            get { return m_oItem == null ? "" : SPUrl.Combine(m_oItem.ParentList.RootFolder.ServerRelativeUrl, m_sName); }
        }

        public Guid UniqueId
        {
            get { return m_oItem == null ? Guid.Empty : m_oItem.UniqueId; }
        }

        public SPListItem Item
        {
            get { return m_oItem; }
        }

        internal byte[] Content
        {
            get { return m_abContent; }
            set { m_abContent = value; }
        }

        public byte[] OpenBinary()
        {
            return (byte[])m_abContent.Clone();
        }

        public Stream OpenBinaryStream(SPOpenBinaryOptions openOptions)
        {
            // openOptions, including SkipVirusScan, has no effect in this stub.
            return new MemoryStream(m_abContent, false);
        }
    }

    public class SPFileCollection
    {
        private SPList m_oList;

        internal SPFileCollection(SPList oList)
        {
            m_oList = oList;
        }

        /// <summary>
        /// Adds the file to the folder's library (raising ItemAdded), or overwrites it (raising
        /// ItemUpdated). The URL may be the file name or its server-relative URL.
        /// </summary>
        public SPFile Add(string urlOfFile, Stream file, bool overwrite)
        {
            string sName = urlOfFile.Substring(urlOfFile.LastIndexOf('/') + 1);
            MemoryStream ms = new MemoryStream();
            file.CopyTo(ms);
            SPListItem oItem = m_oList.FindFile(sName);
            if (oItem != null)
            {
                if (!overwrite)
                    throw new SPException("A file with the name " + SPUrl.Combine(m_oList.RootFolder.ServerRelativeUrl, sName) + " already exists.");
                oItem.File.Content = ms.ToArray();
                oItem.Update();
                return oItem.File;
            }
            oItem = new SPListItem(m_oList, SPFileSystemObjectType.File);
            oItem["FileLeafRef"] = sName;
            oItem.File = new SPFile(oItem, sName, ms.ToArray());
            oItem.Update();
            return oItem.File;
        }
    }

    [Serializable]
    public class SPView
    {
        private string m_sTitle;
        private string m_sType;
        private SPViewFieldCollection m_oViewFields;

        internal SPView(string sTitle, string sType, params string[] viewFields)
        {
            m_sTitle = sTitle;
            m_sType = sType;
            m_oViewFields = new SPViewFieldCollection(viewFields);
        }

        public string Title
        {
            get { return m_sTitle; }
        }

        /// <summary>
        /// HTML, GRID and the like.
        /// </summary>
        public string Type
        {
            get { return m_sType; }
        }

        public bool Hidden { get; set; }

        public SPViewFieldCollection ViewFields
        {
            get { return m_oViewFields; }
        }

        public void Update()
        {
            SPFarm.Save();
        }
    }

    [Serializable]
    public class SPViewFieldCollection : IEnumerable
    {
        private List<string> m_lstNames;

        internal SPViewFieldCollection(string[] names)
        {
            m_lstNames = names.ToList();
        }

        public string this[int index]
        {
            get { return m_lstNames[index]; }
        }

        public bool Exists(string strField)
        {
            return m_lstNames.Contains(strField);
        }

        public void Add(string strField)
        {
            m_lstNames.Add(strField);
        }

        public void Delete(string strField)
        {
            m_lstNames.Remove(strField);
        }

        public void MoveFieldTo(string field, int index)
        {
            m_lstNames.Remove(field);
            m_lstNames.Insert(index, field);
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstNames.GetEnumerator();
        }
    }

    public class SPViewCollection
    {
        public enum SPViewType
        {
            Html,
            Grid
        }

        private List<SPView> m_lstViews;

        internal SPViewCollection(List<SPView> lstViews)
        {
            m_lstViews = lstViews;
        }

        public int Count
        {
            get { return m_lstViews.Count; }
        }

        public SPView this[int index]
        {
            get { return m_lstViews[index]; }
        }

        public SPView Add(string strViewName, StringCollection strCollViewFields, string strQuery, uint iRowLimit, bool bPaged, bool bMakeViewDefault, SPViewType type, bool bPersonalView)
        {
            // strQuery, iRowLimit, bPaged and bPersonalView are ignored here, while SharePoint
            // stores the query, row limit, paging and personal scope on the new view.
            SPView oView = new SPView(strViewName, type.ToString().ToUpperInvariant(), strCollViewFields.Cast<string>().ToArray());
            m_lstViews.Insert(bMakeViewDefault ? 0 : m_lstViews.Count, oView);
            SPFarm.Save();
            return oView;
        }
    }
}
