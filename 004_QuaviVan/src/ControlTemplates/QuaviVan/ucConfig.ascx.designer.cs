namespace QuaviVan.ControlTemplates.QuaviVan
{
    public partial class ucConfig
    {
        protected global::System.Web.UI.HtmlControls.HtmlTable tblMain;

        protected global::System.Web.UI.WebControls.ValidationSummary ValidationSummary1;

        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator1;

        protected global::System.Web.UI.WebControls.CustomValidator CustomValidator1;

        protected global::System.Web.UI.WebControls.TextBox tbSize;

        protected global::System.Web.UI.WebControls.RequiredFieldValidator RequiredFieldValidator2;

        protected global::System.Web.UI.WebControls.CustomValidator CustomValidator2;

        protected global::System.Web.UI.WebControls.TextBox tbQuality;

        protected global::System.Web.UI.WebControls.CustomValidator CustomValidator3;

        protected global::System.Web.UI.WebControls.TextBox tbPagesCount;

        protected global::System.Web.UI.WebControls.CheckBox cbStickers;

        protected global::System.Web.UI.WebControls.TextBox tbURLPrefix;

        protected global::System.Web.UI.HtmlControls.HtmlTableCell tdFormats;

        protected global::System.Web.UI.WebControls.CheckBox cbSelectedFormatsOnly;

        protected global::System.Web.UI.WebControls.Button bSave;

        protected global::System.Web.UI.WebControls.Label lblSuccess;

        protected global::System.Web.UI.WebControls.Label lblVersion;

        protected global::System.Web.UI.WebControls.Label lblTopLevel;
    }
}
