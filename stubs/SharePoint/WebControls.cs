// SharePoint stand-in (not SharePoint): the page bases of the layouts folder, the web part types
// the search controller names, and the types that only unreached code names (apps). Mono's
// ASP.NET has no WebPartManager, so the web part types get the members the compiler needs and no
// behaviour.
using System;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
        protected virtual bool AllowAnonymousAccess
        {
            get { return false; }
        }
    }

    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    public class SPWebPartManager : WebPartManager
    {
        public void SaveChanges(Guid storageKey)
        {
        }
    }
}

namespace Microsoft.Office.Server.Search.WebControls
{
    public class CoreResultsWebPart : WebPart
    {
        public string PropertiesToRetrieve { get; set; }

        public bool UseLocationVisualization { get; set; }

        public string Xsl { get; set; }

        public Guid StorageKey { get; set; }
    }
}

namespace Microsoft.SharePoint
{
    public class SPAppInstance
    {
        public Guid ProductId { get; set; }

        public string Title { get; set; }

        public Guid Uninstall()
        {
            throw new NotSupportedException("The SharePoint stand-in has no apps.");
        }
    }
}

// Namespaces that project files import and use nothing from.
namespace Microsoft.SharePoint.Utilities { internal class NamespaceStandIn { } }
namespace Microsoft.SharePoint.Workflow { internal class NamespaceStandIn { } }
namespace Microsoft.SharePoint.Security { internal class NamespaceStandIn { } }
namespace Microsoft.SharePoint.Navigation { internal class NamespaceStandIn { } }
namespace Microsoft.SharePoint.Web { internal class NamespaceStandIn { } }
namespace Microsoft.Office.Server.Search { internal class NamespaceStandIn { } }
namespace Microsoft.Office.Word.Server.Conversions { internal class NamespaceStandIn { } }
