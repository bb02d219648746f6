// SharePoint stand-in (not SharePoint): fields, held as their schema XML the way SharePoint keeps
// them, and content types with their field links. A field's class follows its Type: Text, Note,
// the built-in types, or a custom type registered from a fldtypes file (created as SharePoint does,
// then told OnAdded). Fields are stored as schema XML and created again on load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Web;
using System.Xml;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFieldType
    {
        Invalid = 0,
        Text = 2,
        Note = 3,
        DateTime = 4,
        Counter = 5,
        Computed = 12,
        File = 18
    }

    public enum SPAddFieldOptions
    {
        Default = 0
    }

    public class SPField
    {
        private SPFieldCollection m_oFields;
        private XmlDocument m_xdSchema = new XmlDocument();

        public SPField(SPFieldCollection fields, string fieldName)
        {
            m_oFields = fields;
            SchemaXml = fields.GetFieldByInternalName(fieldName).SchemaXml;
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            m_oFields = fields;
            // Only spaces are encoded here, as _x0020_; SharePoint also encodes other characters,
            // for example a hyphen as _x002d_, and limits an internal name to 32 characters.
            string sName = displayName.Replace(" ", "_x0020_");
            XmlElement xe = m_xdSchema.CreateElement("Field");
            m_xdSchema.AppendChild(xe);
            xe.SetAttribute("ID", Guid.NewGuid().ToString("B"));
            xe.SetAttribute("Type", typeName);
            xe.SetAttribute("DisplayName", displayName);
            xe.SetAttribute("Name", sName);
            xe.SetAttribute("StaticName", sName);
        }

        /// <summary>
        /// Creates the field that a schema describes, of the class its Type names.
        /// </summary>
        internal static SPField Create(SPFieldCollection oFields, string sSchemaXml)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(sSchemaXml);
            string sType = xd.DocumentElement.GetAttribute("Type");
            Type tClass = sType == "Text" ? typeof(SPFieldText) : sType == "Note" ? typeof(SPFieldMultiLineText) : SPFarm.Local.GetFieldTypeClass(sType);
            // Besides Text, Note and registered custom types, only the few types declared in
            // SPFieldType here are known, so a field of type Boolean, Number or Choice throws "not
            // installed properly"; SharePoint creates those fields.
            if (tClass == null && Enum.IsDefined(typeof(SPFieldType), sType))
                tClass = typeof(SPField);
            if (tClass == null)
                throw new SPException("Field type " + sType + " is not installed properly. Go to the list settings page to delete this field.");
            SPField oField = (SPField)Activator.CreateInstance(tClass, oFields, sType, xd.DocumentElement.GetAttribute("DisplayName"));
            oField.SchemaXml = sSchemaXml;
            return oField;
        }

        internal SPFieldCollection Fields
        {
            get { return m_oFields; }
        }

        private XmlElement Schema
        {
            get { return m_xdSchema.DocumentElement; }
        }

        private bool GetFlag(string sAttribute)
        {
            return string.Equals(Schema.GetAttribute(sAttribute), "TRUE", StringComparison.OrdinalIgnoreCase);
        }

        private void SetFlag(string sAttribute, bool bValue)
        {
            Schema.SetAttribute(sAttribute, bValue ? "TRUE" : "FALSE");
        }

        public string SchemaXml
        {
            get { return Schema.OuterXml; }
            set
            {
                XmlDocument xd = new XmlDocument();
                xd.LoadXml(value);
                m_xdSchema = xd;
            }
        }

        public Guid Id
        {
            get { return new Guid(Schema.GetAttribute("ID")); }
        }

        public string InternalName
        {
            get { return Schema.GetAttribute("Name"); }
        }

        public string StaticName
        {
            get { return Schema.GetAttribute("StaticName"); }
        }

        public string Title
        {
            get { return Schema.GetAttribute("DisplayName"); }
            set { Schema.SetAttribute("DisplayName", value); }
        }

        public string TypeAsString
        {
            get { return Schema.GetAttribute("Type"); }
        }

        public bool Hidden
        {
            get { return GetFlag("Hidden"); }
            set { SetFlag("Hidden", value); }
        }

        public bool ReadOnlyField
        {
            get { return GetFlag("ReadOnly"); }
            set { SetFlag("ReadOnly", value); }
        }

        public bool Required
        {
            get { return GetFlag("Required"); }
            set { SetFlag("Required", value); }
        }

        public bool Sealed
        {
            get { return GetFlag("Sealed"); }
            set { SetFlag("Sealed", value); }
        }

        public bool? AllowDeletion
        {
            get { return Schema.HasAttribute("AllowDeletion") ? GetFlag("AllowDeletion") : (bool?)null; }
            set { SetFlag("AllowDeletion", value == true); }
        }

        public string JSLink
        {
            get { return Schema.GetAttribute("JSLink"); }
            set { Schema.SetAttribute("JSLink", value); }
        }

        public Guid ClientSideComponentId
        {
            get { return Schema.HasAttribute("ClientSideComponentId") ? new Guid(Schema.GetAttribute("ClientSideComponentId")) : Guid.Empty; }
            set { Schema.SetAttribute("ClientSideComponentId", value.ToString()); }
        }

        public string ClientSideComponentProperties
        {
            get { return Schema.GetAttribute("ClientSideComponentProperties"); }
            set { Schema.SetAttribute("ClientSideComponentProperties", value); }
        }

        public virtual void OnAdded(SPAddFieldOptions op)
        {
        }

        public virtual void OnAddingToContentType(SPContentType contentType)
        {
        }

        public virtual object GetFieldValue(string value)
        {
            return value;
        }

        public virtual string GetFieldValueAsText(object value)
        {
            return value == null ? "" : value.ToString();
        }

        public virtual string GetFieldValueAsHtml(object value)
        {
            return HttpUtility.HtmlEncode(GetFieldValueAsText(value));
        }

        public virtual void ParseAndSetValue(SPListItem item, string value)
        {
            item[InternalName] = GetFieldValue(value);
        }

        public void Update()
        {
            Update(false);
        }

        /// <summary>
        /// With pushChangesToLists, a site column's schema is copied to the list fields made from it.
        /// </summary>
        public void Update(bool pushChangesToLists)
        {
            if (pushChangesToLists && m_oFields.Web != null)
            {
                foreach (SPWeb oWeb in m_oFields.Web.SiteData.AllWebs)
                    foreach (SPList oList in oWeb.m_lstLists)
                        foreach (SPField oListField in oList.Fields.Cast<SPField>().Where(f => f.Id == Id))
                            oListField.SchemaXml = SchemaXml;
            }
            SPFarm.Save();
        }
    }

    public class SPFieldText : SPField
    {
        public SPFieldText(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }

        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }
    }

    /// <summary>
    /// The site columns of a web or the fields of a list.
    /// </summary>
    [Serializable]
    public class SPFieldCollection : IEnumerable
    {
        private SPWeb m_oWeb;
        private List<string> m_lstSchemas = new List<string>();
        [NonSerialized]
        private List<SPField> m_lstFields;

        /// <summary>
        /// The site columns of a web, or (without a web) the fields of a list.
        /// </summary>
        internal SPFieldCollection(SPWeb oWeb)
        {
            m_oWeb = oWeb;
            m_lstFields = new List<SPField>();
        }

        internal SPFieldCollection(List<SPField> lstFields)
        {
            m_lstFields = lstFields;
        }

        internal SPWeb Web
        {
            get { return m_oWeb; }
        }

        private List<SPField> Fields
        {
            get
            {
                if (m_lstFields == null)
                    m_lstFields = m_lstSchemas.Select(s => SPField.Create(this, s)).ToList();
                return m_lstFields;
            }
        }

        [OnSerializing]
        private void OnSerializing(StreamingContext context)
        {
            m_lstSchemas = Fields.Select(f => f.SchemaXml).ToList();
        }

        public int Count
        {
            get { return Fields.Count; }
        }

        public SPField this[int index]
        {
            get { return Fields[index]; }
        }

        public SPField this[Guid id]
        {
            get
            {
                SPField oField = Fields.FirstOrDefault(f => f.Id == id);
                if (oField == null)
                    throw new ArgumentException("Value does not fall within the expected range.");
                return oField;
            }
        }

        private SPField Find(string sName)
        {
            return Fields.FirstOrDefault(f => f.InternalName == sName) ?? Fields.FirstOrDefault(f => f.Title == sName) ?? Fields.FirstOrDefault(f => f.StaticName == sName);
        }

        public bool ContainsField(string fieldName)
        {
            return Find(fieldName) != null;
        }

        /// <summary>
        /// By internal, display or static name.
        /// </summary>
        public SPField GetField(string strName)
        {
            SPField oField = Find(strName);
            if (oField == null)
                throw new ArgumentException("Field '" + strName + "' does not exist. It may have been deleted by another user.");
            return oField;
        }

        public SPField GetFieldByInternalName(string strName)
        {
            SPField oField = Fields.FirstOrDefault(f => f.InternalName == strName);
            if (oField == null)
                throw new ArgumentException("Field '" + strName + "' does not exist. It may have been deleted by another user.");
            return oField;
        }

        internal void AddBuiltIn(string sSchemaXml)
        {
            Fields.Add(SPField.Create(this, sSchemaXml));
        }

        /// <summary>
        /// Adds a field made from the given field's schema, tells it OnAdded and returns its
        /// internal name.
        /// </summary>
        public string Add(SPField field)
        {
            return AddFieldAsXml(field.SchemaXml);
        }

        public string Add(string strDisplayName, SPFieldType type, bool bRequired)
        {
            SPField oField = new SPField(this, type.ToString(), strDisplayName);
            oField.Required = bRequired;
            return Add(oField);
        }

        public string AddFieldAsXml(string strXml)
        {
            XmlDocument xd = new XmlDocument();
            xd.LoadXml(strXml);
            XmlElement xe = xd.DocumentElement;
            if (!xe.HasAttribute("Name"))
                xe.SetAttribute("Name", xe.GetAttribute("DisplayName").Replace(" ", "_x0020_"));
            if (!xe.HasAttribute("ID"))
                xe.SetAttribute("ID", Guid.NewGuid().ToString("B"));
            if (ContainsField(xe.GetAttribute("Name")))
                throw new SPException("A duplicate field name \"" + xe.GetAttribute("Name") + "\" was found.");
            SPField oField = SPField.Create(this, xe.OuterXml);
            Fields.Add(oField);
            SPFarm.Save();
            oField.OnAdded(SPAddFieldOptions.Default);
            return oField.InternalName;
        }

        public void Delete(string strName)
        {
            SPField oField = GetFieldByInternalName(strName);
            if (oField.Sealed || oField.AllowDeletion == false)
                throw new SPException("You cannot delete this field.");
            // The field is removed without calling any OnDeleting on it; SharePoint calls
            // SPField.OnDeleting before deleting a field.
            Fields.Remove(oField);
            SPFarm.Save();
        }

        public IEnumerator GetEnumerator()
        {
            return Fields.ToList().GetEnumerator();
        }
    }

    [Serializable]
    public struct SPContentTypeId
    {
        private string m_sId;

        public SPContentTypeId(string id)
        {
            m_sId = id.ToUpperInvariant().Replace("0X", "0x");
        }

        public override string ToString()
        {
            return m_sId;
        }

        public override bool Equals(object obj)
        {
            return obj is SPContentTypeId && ((SPContentTypeId)obj).m_sId == m_sId;
        }

        public override int GetHashCode()
        {
            return m_sId.GetHashCode();
        }
    }

    [Serializable]
    public class SPContentType
    {
        private SPContentTypeId m_oId;
        private string m_sName;
        private SPWeb m_oWeb;
        private SPFieldLinkCollection m_oFieldLinks = new SPFieldLinkCollection();

        internal SPContentType(string sId, string sName, SPWeb oWeb)
        {
            m_oId = new SPContentTypeId(sId);
            m_sName = sName;
            m_oWeb = oWeb;
        }

        public SPContentTypeId Id
        {
            get { return m_oId; }
        }

        public string Name
        {
            get { return m_sName; }
        }

        public SPFieldLinkCollection FieldLinks
        {
            get { return m_oFieldLinks; }
        }

        /// <summary>
        /// With updateChildren, the content types that inherit from this one (site and list level)
        /// lose the links deleted here and get the links added here.
        /// </summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly)
        {
            // The throwOnSealedOrReadOnly argument is ignored and no content type is checked for
            // being sealed or read-only. Children get only the links added or deleted here, so a
            // changed ReadOnly, Hidden or Required on a link they already have stays as it was,
            // whereas SharePoint pushes those changes too.
            if (updateChildren)
            {
                string sId = m_oId.ToString();
                foreach (SPWeb oWeb in m_oWeb.SiteData.AllWebs)
                {
                    IEnumerable<SPContentType> children = oWeb.ContentTypes.Cast<SPContentType>().Concat(oWeb.m_lstLists.SelectMany(l => l.ContentTypes.Cast<SPContentType>()));
                    foreach (SPContentType oChild in children.Where(c => c != this && c.Id.ToString().StartsWith(sId)))
                    {
                        foreach (string sName in m_oFieldLinks.Deleted)
                            oChild.FieldLinks.Delete(sName);
                        foreach (SPFieldLink oLink in m_oFieldLinks.Cast<SPFieldLink>().Where(l => oChild.FieldLinks[l.Id] == null))
                            oChild.FieldLinks.Add(oLink.Copy());
                    }
                }
            }
            m_oFieldLinks.Deleted.Clear();
            SPFarm.Save();
        }

        public void UpdateIncludingSealedAndReadOnly(bool updateChildren)
        {
            Update(updateChildren, false);
        }
    }

    [Serializable]
    public class SPContentTypeCollection : IEnumerable
    {
        private List<SPContentType> m_lstTypes = new List<SPContentType>();

        public int Count
        {
            get { return m_lstTypes.Count; }
        }

        public SPContentType this[int index]
        {
            get { return m_lstTypes[index]; }
        }

        /// <summary>
        /// Null when the collection has no content type with this id.
        /// </summary>
        public SPContentType this[SPContentTypeId id]
        {
            get { return m_lstTypes.FirstOrDefault(c => c.Id.Equals(id)); }
        }

        internal void Add(SPContentType oType)
        {
            m_lstTypes.Add(oType);
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstTypes.ToList().GetEnumerator();
        }
    }

    [Serializable]
    public class SPFieldLink
    {
        private Guid m_gId;
        private string m_sName;

        public SPFieldLink(SPField field)
        {
            m_gId = field.Id;
            m_sName = field.InternalName;
        }

        public Guid Id
        {
            get { return m_gId; }
        }

        public string Name
        {
            get { return m_sName; }
        }

        public bool ReadOnly { get; set; }

        public bool Hidden { get; set; }

        public bool Required { get; set; }

        internal SPFieldLink Copy()
        {
            return (SPFieldLink)MemberwiseClone();
        }
    }

    [Serializable]
    public class SPFieldLinkCollection : IEnumerable
    {
        private List<SPFieldLink> m_lstLinks = new List<SPFieldLink>();
        // Names deleted since the content type was last updated.
        internal List<string> Deleted = new List<string>();

        /// <summary>
        /// Null when there is no link to that field.
        /// </summary>
        public SPFieldLink this[string name]
        {
            get { return m_lstLinks.FirstOrDefault(l => l.Name == name); }
        }

        public SPFieldLink this[Guid id]
        {
            get { return m_lstLinks.FirstOrDefault(l => l.Id == id); }
        }

        public void Add(SPFieldLink fieldLink)
        {
            m_lstLinks.Add(fieldLink);
        }

        public void Delete(string fieldName)
        {
            if (m_lstLinks.RemoveAll(l => l.Name == fieldName) > 0)
                Deleted.Add(fieldName);
        }

        public IEnumerator GetEnumerator()
        {
            return m_lstLinks.ToList().GetEnumerator();
        }
    }
}
