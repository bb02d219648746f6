/*
 * Shared data types: a web and list ID pair, the names of the hidden lists the product creates or
 * reads, and the default settings for preview images.
 */
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;

namespace QuaviVan
{
    public struct ExcludedItem
    {
        public System.Guid WebID;
        public System.Guid ListID;
    }
    public struct SystemListNames
    {
        public const string cn_ThumbnailsList = "Lorlevo Preview Data";
        public const string cn_ConverterList = "Lorlevo Preview Receiver";
        public const string cn_JobDataList = "Lorlevo Job Data";
        public const string cn_JobListDataList = "Lorlevo Job List Data";
        public const string cn_ConfigList = "Lorlevo Preview Configuration";
        public const string cn_WebsList = "Lorlevo Webs List";
        public const string cn_TempConvertedMsgList = "Lorlevo Preview Msg Temporary";
        public const string cn_NotesList = "Lorlevo Notes List";
        public const string cn_ExcludedLibrariesList = "Lorlevo Excluded Libraries";
    }
    /// <summary>
    /// Defaults the configuration page shows when no saved settings exist; cn_maxImageSide is also
    /// the upper bound of its accepted size range.
    /// </summary>
    public struct PreviewImageSettings
    {
        public const int cn_maxImageSide = 1200;
        public const long cn_ImageQuality = 100;
        public const int cn_Pages = 5;
        public const int cn_minImageSide = 256;

    }
}
