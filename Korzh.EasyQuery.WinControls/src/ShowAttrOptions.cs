/*
 * Combinable flags picking attribute kinds; All, 0xFF, sets all three defined bits.
 */
using System;

namespace Korzh.EasyQuery.WinControls
{
    [Flags]
    public enum ShowAttrOptions
    {
        All = 0xFF,
        ConditionAttributes = 0x01,
        ColumnAttributes = 0x02,
        SortingAttributes = 0x04
    }
}
