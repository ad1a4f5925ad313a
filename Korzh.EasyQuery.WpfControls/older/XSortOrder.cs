namespace Korzh.EasyQuery.WpfControls
{
    /// <summary>
    /// Object to display sorting order
    /// </summary>
    public enum XSortOrder
    {
        /// <summary>
        /// None is 0, so default(XSortOrder) means no sorting.
        /// </summary>
        None = 0,
        Ascending = 1,
        Descending = 2
    }
}
