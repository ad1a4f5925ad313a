/*
 * Three sort direction values; None comes first, so it is the enum's default.
 */
namespace Korzh.EasyQuery.WinControls
{
    /// <include file='Help/WinControls.xml' path='WinControls_XML/XSortOrder/*'/>
    public enum XSortOrder
    {
        None,
        Ascending,
        Descending
    }
}
