/*
 * Callback type that carries a single informational text message.
 */
namespace QuaviVan
{
    public delegate void InfoEvent(string sInfo);
}
