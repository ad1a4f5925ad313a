using System;

namespace Korzh.EasyQuery.Db
{
    /// <summary>
    /// Identifies the SQL-syntax to use.
    /// </summary>
    public enum FormatType
    {
        /// <summary>
        /// MS Access SQL
        /// </summary>
        MsAccess,
        /// <summary>
        /// MS T-SQL
        /// </summary>
        MsSqlServer,
        /// <summary>
        /// Entity Framework 
        /// </summary>
        [Obsolete("Use EntitySql instead")]
        EntityFramework,
        /// <summary>
        /// EntitySQL for Entity Framework
        /// </summary>
        [Obsolete("Use EntitySqlQueryBuilder instead")]
        EntitySql, 
        /// <summary>
        /// Oracle
        /// </summary>
        Oracle,
        /// <summary>
        /// MySql
        /// </summary>
        MySql,
        // Other spellings used by some callers.
        AccessJet = MsAccess,
        MsSql = MsSqlServer
    }

}
