/*
 * Defines two license status enums: one with explicit numeric codes 0 to 4, and one without
 * numbers that has a separate trial-expired state.
 */
using System.Web;
using System.Security;
using System.Security.Cryptography;
using Microsoft.SharePoint;

namespace QuaviVan
{
    public enum LorlevoLicenseStatusKind
    {
        NoLicense = 0,
        Licensed = 1,
        Trial = 2,
        Expired = 3,
        Invalid = 4
    }

    public enum LicState
    {
        Licensed,
        Trial,
        TrialExpired,
        Invalid
    }

}
