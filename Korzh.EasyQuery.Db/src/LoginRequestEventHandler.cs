/*
 * Delegate type for handlers taking a sender and LoginRequestEventArgs.
 */
namespace Korzh.EasyQuery.Db
{
    public delegate void LoginRequestEventHandler(object sender, LoginRequestEventArgs e);

}
