/*
 * Maps a crawled search property onto a managed property in the local farm's search schema,
 * creating the managed property if it does not exist. The constructor loads the schema of the
 * first search service's first application into fields: its crawled properties and its managed
 * property collection. AddPropertyWithMapping reads only these fields, so it depends on the
 * constructor having found a search service.
 */
using Microsoft.Office.Server.Search.Administration;
using Microsoft.SharePoint.Administration;
using System;
using System.Collections.Generic;
using System.Linq;

namespace docPreviewConfigurator
{
    public class ManagedPropertyManager
    {
        private Schema _schema;
        private IEnumerable<CrawledProperty> _crawledProperties;
        private ManagedPropertyCollection _allManagedProperties;

        public ManagedPropertyManager()
        {
            SPFarm farm = SPFarm.Local;
            foreach (SPService service in farm.Services)
            {
                if (service is SearchService)
                {
                    SearchService ssi = ((SearchService)service);
                    SearchServiceApplication searchServiceApp = (SearchServiceApplication)ssi.SearchApplications.FirstOrDefault();

                    _schema = new Schema(searchServiceApp);
                    
                    // Asks for up to 1000000 crawled properties with empty filters, so later name
                    // lookups search this whole list.
                    _crawledProperties = _schema.QueryCrawledProperties(string.Empty, 1000000, Guid.NewGuid(), String.Empty, true).Cast<CrawledProperty>();

                    _allManagedProperties = _schema.AllManagedProperties;

                    // Only the first SearchService in the farm is used.
                    break;
                }
            }

        }

        public void AddPropertyWithMapping(string propertyName,
                                           string crawledName,
                                           PropertySet propSet,
                                           ManagedDataType dataType)
        {

            if (string.IsNullOrEmpty(propertyName))
            {
                throw new ArgumentNullException("propertyName");
            }

            ManagedProperty mp = null;

            // An existing property with this name is reused, so dataType only matters when a new
            // property is created.
            if (_allManagedProperties.Contains(propertyName))
            {
                mp = _allManagedProperties[propertyName];
            }
            else
            {
                try
                {
                    mp = _allManagedProperties.Create(propertyName, dataType);
                }
                catch (Exception Ex)
                {
                    throw new ApplicationException("Cannot create managed property '" + propertyName + "': " + Ex.Message, Ex);
                }
            }

            if (mp != null)
            {
                MappingCollection mc = mp.GetMappings();

                // The prefix for propSet comes from Settings. The lookup is an exact,
                // case-sensitive name match, and no mapping is made when nothing matches.
                string crawledPropertyName = Settings.GetCrawledPropertyPrefix(propSet) + crawledName;
                CrawledProperty cp = _crawledProperties.FirstOrDefault(c => c.Name.Equals(crawledPropertyName));

                if (cp != null)
                {
                    Mapping map = new Mapping(cp.Propset, cp.Name, cp.VariantType, mp.PID);

                    // A mapping that already exists is skipped, so repeated calls add no duplicate
                    // and do not call Update.
                    if (!mc.Contains(map))
                    {
                        mc.Add(map);

                        mp.SetMappings(mc);

                        mp.Update();
                    }

                }

            }
        }
    }
}
