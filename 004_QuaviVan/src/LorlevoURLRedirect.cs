/*
 * Redirects a Web Forms page without ending the response thread: Redirect gets endResponse false,
 * CompleteRequest skips the rest of the pipeline, and the hidden page renders nothing.
 */
using System.Web;

namespace QuaviVan
{
    public static class LorlevoURLRedirect
    {
        public static void Redirect(System.Web.UI.Page page, string destinationURL)
        {
            page.Response.Redirect(destinationURL, false);
            HttpContext.Current.ApplicationInstance.CompleteRequest();
            page.Visible = false;
        }
    }
}
