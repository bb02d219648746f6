/*
 * Code-behind for a layouts page: it declares the ucExcludedLibraries1 user control field, and its
 * Page_Load handler does no work.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Web;
using Microsoft.SharePoint.WebControls;
using QuaviVan;

namespace QuaviVan.Layouts.QuaviVan
{
    public class excluded : LayoutsPageBase
    {
        protected UserControl ucExcludedLibraries1;

        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
