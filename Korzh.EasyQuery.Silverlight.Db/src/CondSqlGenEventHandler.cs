/*
 * Declares a delegate taking a sender and CondSqlGenEventArgs, for event handlers.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public delegate void CondSqlGenEventHandler(object sender, CondSqlGenEventArgs e);

}
