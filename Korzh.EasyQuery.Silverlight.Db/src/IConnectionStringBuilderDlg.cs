namespace Korzh.EasyQuery.Silverlight.Db
{
    /// <summary>
    /// Interface for the class that can compone a ConnectionString.
    /// </summary>
    public interface IConnectionStringBuilderDlg
    {
        /// <summary>
        /// Returns whether the dialog produced a result; changeSourceControls is passed through to
        /// the implementation.
        /// </summary>
        bool RunDialog(DbGate dbGate, bool changeSourceControls);
        /// <summary>
        /// Holds the connection string the dialog composed.
        /// </summary>
        string ConnectionString { get; }
        string DBGateName { get; }
    }
}
