using System;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>
    /// Indicates how much of the filter is used
    /// </summary>
    [Flags]
    public enum FilterOptions
    {
        /// <summary>
        /// Will use the whole filter text (aBc should match aBc)
        /// </summary>
        Contains = 1,
        /// <summary>
        /// Will use only the beginning of the filter (aBc should match aBc** or aB*)
        /// </summary>
        StartsWith = 2
    }
}
