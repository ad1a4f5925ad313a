using System;

namespace Korzh.EasyQuery
{
    public enum SortDirection
    {
        None, Ascending, Descending
    }

    /// <summary>The SQL syntax a query is built in.</summary>
    public enum SqlSyntax
    {
        MsSQL, SQL2, Oracle, EntitySql, EntityNoTypes, TSQL,
        EntitySQL = EntitySql
    }

    /// <summary>What the builder does with a table that has no path to the others.</summary>
    public enum NoPathResolution
    {
        Exception, UseCrossJoin, Ignore,
        Cross = UseCrossJoin
    }

    /// <summary>Options for formatting one constant of a condition.</summary>
    [Flags]
    public enum ScalarExprOptions
    {
        None = 0,
        CaseInsensitive = 1,
        UseParams = 2,
        UseLowerFunc = 4,
        UseFormatting = 8,
        PassOperand = 16,
        IsParameter = 32,
        EscapeUnderscore = 64,
        Parameterised = UseParams
    }

    /// <summary>How the ORDER BY list names its columns.</summary>
    public enum OrderByStyles
    {
        Standart, WithDirection, Compact, Numbers, Aliases
    }

    public enum ColumnAliasesUsage
    {
        Always, WhenNecessary, Never
    }
}
