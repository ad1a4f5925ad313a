/*
 * Holds three sort states: none, ascending and descending.
 */
namespace Korzh.EasyQuery.WpfControls
{
    public enum XSortOrder { None, Ascending, Descending }    
}
