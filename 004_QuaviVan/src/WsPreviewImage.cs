using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace QuaviVan
{
    /// <summary>
    /// This class represents control that is displyed on /_layouts/wsPreviewImage.aspx/..
    /// </summary>
    public class wsPreviewImage : WebControl
    {
        /// <summary>
        /// Creates control with image that will be displayed (by SOURCE querystring)
        /// </summary>
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            System.Web.UI.WebControls.Image image = new System.Web.UI.WebControls.Image();
            // The image address comes straight from the SOURCE query string value; this control
            // sets nothing else on the image.
            image.ImageUrl = this.Page.Request.QueryString["SOURCE"];
            Controls.Add(image);
        }
    }
}
