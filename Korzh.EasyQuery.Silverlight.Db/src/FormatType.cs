/*
 * Enumerates format types; EntityFramework and EntitySql are marked Obsolete, with messages naming
 * replacements.
 */
using System;

namespace Korzh.EasyQuery.Silverlight.Db
{

    public enum FormatType
    {
        MsAccess,
        MsSqlServer,
        [Obsolete("Use EntitySql instead")]
        EntityFramework,
        [Obsolete("Use EntitySqlQueryBuilder instead")]
        EntitySql,
        Oracle,
        MySql
    }
}
