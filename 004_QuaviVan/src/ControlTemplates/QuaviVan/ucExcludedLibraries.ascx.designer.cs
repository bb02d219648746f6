namespace QuaviVan.ControlTemplates.QuaviVan
{
    public partial class ucExcludedLibraries
    {
        protected global::System.Web.UI.WebControls.DropDownList cbWebs;

        protected global::System.Web.UI.WebControls.DropDownList cbLists;

        protected global::System.Web.UI.WebControls.Button btnAdd;

        protected global::System.Web.UI.WebControls.GridView GridView1;

        protected global::System.Web.UI.WebControls.Button Button1;

        protected global::System.Web.UI.HtmlControls.HtmlInputHidden tbSelected;
    }
}
