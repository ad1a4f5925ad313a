/*
 * Flag set of model-filling options; only Default, meaning no flags, exists.
 */
using System;

namespace Korzh.EasyQuery.Db
{
    [Flags]
    public enum FillModelOptions
    {
        Default = 0
    }
}
