/*
 * Callback type that reports progress as a single integer value.
 */
namespace QuaviVan
{
    public delegate void ProgressEvent(int iValue);
}
