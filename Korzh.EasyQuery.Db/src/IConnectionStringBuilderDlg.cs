/*
 * Contract for a dialog run on a DbGate that then exposes a connection string and gate name.
 */
using System;

namespace Korzh.EasyQuery.Db
{
    public interface IConnectionStringBuilderDlg
    {
        bool RunDialog(DbGate dbGate, bool changeSourceControls);
        String ConnectionString { get; }
        String DBGateName { get; }
    }
}
