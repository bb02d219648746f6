/*
 * Custom multi-line text field whose title is set to "Lorlevo Document Preview" in both
 * constructors, when added to a content type, and after being added. OnAdded rewrites the field's
 * schema XML to set ShowInFileDlg, Sortable and Filterable to FALSE, then saves it. The
 * value-handling overrides pass straight through to the base class.
 */
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Security.Permissions;
using System.Xml;

namespace QuaviVan
{
    public class PreviewField : SPFieldMultiLineText
    {


        public PreviewField(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
            this.Title = "Lorlevo Document Preview";
        }


        public override void OnAddingToContentType(SPContentType contentType)
        {
            base.OnAddingToContentType(contentType);
            this.Title = "Lorlevo Document Preview";
        }

        public override void OnAdded(SPAddFieldOptions op)
        {
            base.OnAdded(op);


            XmlDocument xd = new XmlDocument();
            xd.LoadXml(this.SchemaXml);

            XmlAttribute sVisible = xd.CreateAttribute("ShowInFileDlg");
            sVisible.Value = "FALSE";

            // The schema's root element must be named Field. Otherwise node is null and the
            // attribute access throws.
            XmlNode node = xd.SelectSingleNode("Field");
            XmlAttributeCollection collection = node.Attributes;
            // XmlAttributeCollection.Append replaces any existing attribute with the same name, so
            // repeated runs do not duplicate these attributes.
            collection.Append(sVisible);

            sVisible = xd.CreateAttribute("Sortable");
            sVisible.Value = "FALSE";
            collection.Append(sVisible);

            sVisible = xd.CreateAttribute("Filterable");
            sVisible.Value = "FALSE";
            collection.Append(sVisible);

            this.SchemaXml = node.OuterXml;
            // Update(true) saves the rewritten schema and pushes the change to lists that use this
            // field.
            this.Update(true);
            this.Title = "Lorlevo Document Preview";
        }




        public PreviewField(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
            this.Title = "Lorlevo Document Preview";
        }

        public override void ParseAndSetValue(SPListItem item, string value)
        {
            base.ParseAndSetValue(item, value);
        }


        public override object GetFieldValue(string value)
        {
            return base.GetFieldValue(value);
        }


        public override string GetFieldValueAsHtml(object value)
        {
            return base.GetFieldValueAsHtml(value);
        }


        public override string GetFieldValueAsText(object value)
        {
            return base.GetFieldValueAsText(value);
        }
    }
}
