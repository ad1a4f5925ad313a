/*
 * Delegate type for handlers taking a sender and CondSqlGenEventArgs.
 */
namespace Korzh.EasyQuery.Db
{
    public delegate void CondSqlGenEventHandler(object sender, CondSqlGenEventArgs e);
}
