using System;
namespace Korzh.EasyQuery.WinControls
{
    /// <summary>
    /// Indicates a Node type
    /// </summary>
    [Flags]
    public enum CondLinkType
    {
        /// <summary>
        /// The node have the type All
        /// </summary>
        All = 1,
        /// <summary>
        /// The node have the type Any
        /// </summary>
        Any = 2,
        /// <summary>
        /// The node have the type None
        /// </summary>
        None = 4,
        /// <summary>
        /// The node have the type NotAll
        /// </summary>
        NotAll = 8,
        /// <summary>
        /// Summ of All, Any, None and NotAll
        /// </summary>
        AllTypes = 255
    }
}
