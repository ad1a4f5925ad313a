/*
 * Declares contracts for SQL condition and expression objects, an options enum, and a dialog that
 * builds a connection string.
 */
using System;

using Korzh.EasyQuery;
using Korzh.EasyQuery.Metadata;

namespace Korzh.EasyQuery.Db
{
    public delegate void CondSqlGenEventHandler(object sender, CondSqlGenEventArgs e);

    public interface IDbCondition
    {
        void GetUsedTables(TableList usedTables);
    }

    public interface ISqlExpression: IDbCondition
    {
        string GetSqlExpr(DbQueryFormats formats, SqlExtras extras = null);
    }

    [Flags]
    public enum FillModelOptions
    {
        /// <summary>
        /// The only member is zero, so no option bit is defined.
        /// </summary>
        Default = 0
    }

    public interface IConnectionStringBuilderDlg
    {
        bool RunDialog(DbGate dbGate, bool changeSourceControls);

        string ConnectionString { get; }
        string DBGateName { get; }
    }
}
