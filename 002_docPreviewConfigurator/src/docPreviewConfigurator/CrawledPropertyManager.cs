/*
 * Creates SharePoint search crawled properties that do not exist yet. The constructor finds the
 * first search service in the local farm, opens the schema of its first search application and
 * reads its crawled properties into a sequence. AddCrawledProperty builds the full name from the
 * Settings prefix for the property set and checks it against that sequence. If the name is absent,
 * it creates the property in the category whose ID Settings maps from the same set. Both fields
 * are set only in the constructor, and only when a search service is found.
 */
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace docPreviewConfigurator
{
    public class CrawledPropertyManager
    {
        private Schema _schema;
        private IEnumerable<CrawledProperty> _crawledProperties;

        public CrawledPropertyManager()
        {
            // Search for index server
            SPFarm spLocalFarm = SPFarm.Local;
            foreach (SPService svc in spLocalFarm.Services)
            {
                if (svc is SearchService)
                {
                    SearchService sService = svc as SearchService;
                    SearchServiceApplication sSearchApp = sService.SearchApplications.FirstOrDefault() as SearchServiceApplication;
                    _schema = new Schema(sSearchApp);
                    // Every later existence check in AddCrawledProperty runs against this
                    // sequence.
                    _crawledProperties = _schema.QueryCrawledProperties(string.Empty, 1000000, Guid.NewGuid(), string.Empty, true).Cast<CrawledProperty>();
                    break;
                }
            }
        }

        public void AddCrawledProperty(string propertyName, PropertySet propSet, VariantType variant)
        {
            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            // Build name
            propertyName = Settings.GetCrawledPropertyPrefix(propSet) + propertyName;

            // Check if crawled property already exist
            CrawledProperty sCrawledProp = _crawledProperties.FirstOrDefault(c => c.Name.Equals(propertyName));
            // The name comparison is exact and case-sensitive, and an existing property makes the
            // call do nothing.
            if (sCrawledProp == null)
            {
                // Get search scheme
                Guid propSetId = Settings.GetPropertySetId(propSet);
                Category prop = _schema.AllCategories[propSetId];

                try
                {
                    // Create crawled property
                    prop.CreateCrawledProperty(propertyName, false, propSetId, (int)variant);
                    prop.Update();
                }
                catch (Exception Ex)
                {
                    // Wraps a failure in either the create or the update step, keeps the original
                    // as the inner exception and names the full prefixed property.
                    throw new ApplicationException("Cannot create crawled property '" + propertyName + "': " + Ex.Message, Ex);
                }
            }
        }
    }
}
