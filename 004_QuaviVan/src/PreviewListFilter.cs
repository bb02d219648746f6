/*
 * Decides which SharePoint lists can receive previews. A list qualifies only if it is a visible
 * document library, its title is neither one of the product's own lists nor a known service
 * library, and its root folder is outside /_catalogs/. A null list, or any exception while
 * inspecting one, counts as excluded.
 */
using Microsoft.SharePoint;

namespace QuaviVan
{
    public static class PreviewListFilter
    {
        /// <summary>
        /// Returns true to exclude a list. Title matches are exact but ignore case: "site assets"
        /// is excluded, but "Site Assets 2" is not.
        /// </summary>
        public static bool IsSystemOrServiceLibrary(SPList lst)
        {
            if (lst == null)
                return true;

            try
            {
                if (lst.Hidden)
                    return true;

                if (lst.BaseType != SPBaseType.DocumentLibrary)
                    return true;

                if (IsInternalPreviewList(lst.Title))
                    return true;

                if (IsKnownServiceLibrary(lst.Title))
                    return true;

                // A failure to read the root folder only skips the path test; it does not exclude
                // the list the way the outer catch would.
                string rootUrl = string.Empty;
                try
                {
                    rootUrl = lst.RootFolder.ServerRelativeUrl;
                }
                catch
                {
                }

                // Any list stored under /_catalogs/, such as a gallery, is excluded whatever its
                // title.
                if (!string.IsNullOrEmpty(rootUrl) &&
                    rootUrl.IndexOf("/_catalogs/", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The inverse of IsSystemOrServiceLibrary, so a null list is never a candidate.
        /// </summary>
        public static bool IsPreviewCandidateLibrary(SPList lst)
        {
            return !IsSystemOrServiceLibrary(lst);
        }

        /// <summary>
        /// Titles of the product's own storage and job lists, which are kept out of previews.
        /// </summary>
        private static bool IsInternalPreviewList(string title)
        {
            return string.Equals(title, "Lorlevo Preview Receiver", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Preview Data", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Job List Data", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Job Data", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Preview Configuration", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Webs List", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Preview Msg Temporary", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Notes List", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Lorlevo Excluded Libraries", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Titles of standard SharePoint and Office libraries that are excluded by name.
        /// </summary>
        private static bool IsKnownServiceLibrary(string title)
        {
            return string.Equals(title, "Apps for Office", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Apps for SharePoint", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Form Templates", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Organization Logos", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Site Assets", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Site Pages", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Style Library", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "User Photos", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Master Page Gallery", System.StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(title, "Composed Looks", System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
