/*
 * Maps each PropertySet value to the search category GUID and the crawled-property name prefix
 * that CrawledPropertyManager uses. Both methods are stateless switches.
 */
using System;

namespace docPreviewConfigurator
{
    public static class Settings
    {
        public static Guid GetPropertySetId(PropertySet propSet)
        {
            Guid guid = Guid.Empty;
            string guidString = string.Empty;

            switch (propSet)
            {
                case PropertySet.Basic:
                    guidString = "{0b63e343-9ccc-11d0-bcdb-00805fccce04}";
                    break;
                case PropertySet.Mail:
                    guidString = "{aa568eec-e0e5-11cf-8fda-00aa00a14f93}";
                    break;
                case PropertySet.Office:
                    guidString = "{f29f85e0-4ff9-1068-ab91-08002b27b3d9}";
                    break;
                case PropertySet.People:
                    guidString = "{00110329-0000-0110-c000-000000111146}";
                    break;
                case PropertySet.SharePoint:
                    guidString = "{00130329-0000-0130-c000-000000131346}";
                    break;
                default:
                    break;
            }

            // Unlisted values skip the parse and return Guid.Empty.
            if (!string.IsNullOrEmpty(guidString))
            {
                guid = new Guid(guidString);
            }

            return guid;
        }

        public static string GetCrawledPropertyPrefix(PropertySet propSet)
        {
            // Only People and SharePoint have a prefix. Every other value gets an empty prefix,
            // which leaves the caller's name unchanged.
            string prefix = string.Empty;
            switch (propSet)
            {
                case PropertySet.People:
                    prefix = "urn:schemas-microsoft-com:sharepoint:portal:profile:";
                    break;
                case PropertySet.SharePoint:
                    prefix = "ows_";
                    break;
                default:
                    break;
            }

            return prefix;
        }
    }
}
