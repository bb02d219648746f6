/*
 * Exposes the protected EventFiringEnabled switch of SPItemEventReceiver, so code that changes
 * list items can turn item event receivers off beforehand and back on afterwards.
 */
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;

namespace QuaviVan
{
    public class EventFiringHandler : SPItemEventReceiver
    {
        public void DisableHandleEventFiring()
        {
            EventFiringEnabled = false;
        }

        public void EnableHandleEventFiring()
        {
            EventFiringEnabled = true;
        }
    }
}
