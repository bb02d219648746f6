namespace docPreviewConfigurator
{
    /// <summary>
    /// Search property sets; Settings gives each its GUID and crawled property prefix.
    /// </summary>
    public enum PropertySet
    {
        Basic,
        Mail,
        Office,
        People,
        SharePoint
    }
}
