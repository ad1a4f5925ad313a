/*
 * Declares a flags enumeration whose only member, Default, has value zero.
 */
using System;

namespace Korzh.EasyQuery.Silverlight.Db
{
    [Flags]
    public enum FillModelOptions
    {
        Default = 0x0
    }

}
