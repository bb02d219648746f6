/*
 * Holds two farm-wide preview settings, a log level and a cap on converted items, stored as
 * strings in farm properties. Load starts from the defaults, replaces each value that parses as an
 * integer, and stops quietly on any error. Save brings the cap back into range and writes both
 * values.
 */
using Microsoft.SharePoint.Administration;

namespace QuaviVan
{
    public class LorlevoPreviewFarmSettings
    {
        public const string LogLevelFarmProperty = "Lorlevo.DocumentPreview.2026.Settings.LogLevel";
        public const string MaxConvertedItemsFarmProperty = "Lorlevo.DocumentPreview.2026.Settings.MaxConvertedItems";

        public const int DefaultLogLevel = 0;
        public const int DefaultMaxConvertedItems = 500;
        public const int MinMaxConvertedItems = 50;
        public const int MaxMaxConvertedItems = 10000;

        /// <summary>
        /// The log level has no range check on load or save.
        /// </summary>
        public int LogLevel = DefaultLogLevel;
        public int MaxConvertedItems = DefaultMaxConvertedItems;

        public static LorlevoPreviewFarmSettings Load()
        {
            var settings = new LorlevoPreviewFarmSettings();

            // An exception part-way keeps any value already read; for example, the log level
            // survives a failing cap read.
            try
            {
                var farm = SPFarm.Local;
                settings.LogLevel = ReadInt(farm.Properties[LogLevelFarmProperty], DefaultLogLevel);
                settings.MaxConvertedItems = ReadInt(farm.Properties[MaxConvertedItemsFarmProperty], DefaultMaxConvertedItems);
                settings.MaxConvertedItems = NormalizeMaxConvertedItems(settings.MaxConvertedItems);
            }
            catch
            {
            }

            return settings;
        }

        public void Save()
        {
            MaxConvertedItems = NormalizeMaxConvertedItems(MaxConvertedItems);

            var farm = SPFarm.Local;
            farm.Properties[LogLevelFarmProperty] = LogLevel.ToString();
            farm.Properties[MaxConvertedItemsFarmProperty] = MaxConvertedItems.ToString();
            farm.Update();
        }

        /// <summary>
        /// A missing or non-numeric value gives the default: "abc" yields 0 for the log level.
        /// </summary>
        private static int ReadInt(object value, int defaultValue)
        {
            if (value == null)
                return defaultValue;

            int parsed;
            return int.TryParse(value.ToString(), out parsed) ? parsed : defaultValue;
        }

        /// <summary>
        /// Out-of-range values reset to the default instead of the nearest bound: 20 and 20000 both
        /// become 500, while 50 and 10000 are kept.
        /// </summary>
        private static int NormalizeMaxConvertedItems(int value)
        {
            if (value < MinMaxConvertedItems || value > MaxMaxConvertedItems)
                return DefaultMaxConvertedItems;
            return value;
        }
    }
}
