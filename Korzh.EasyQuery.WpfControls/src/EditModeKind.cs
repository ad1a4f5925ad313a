namespace Korzh.EasyQuery.WpfControls
{
    public enum EditModeKind { 
        /// <summary>
        /// Used to indicate that all edit ability is on.
        /// </summary>
        All,

        /// <summary>
        /// Indicates that edit anbility on conditions is on.
        /// </summary>
        FixedConditions,

        /// <summary>
        /// Edit ability on conditions and columns is off.
        /// </summary>
        FixedExpressions,

        /// <summary>
        /// Only values of the conditions and parameyers editing is on.        
        /// </summary>
        ValuesOnly, 

        /// <summary>
        /// All editing is off.
        /// </summary>
        None 
    }
}
