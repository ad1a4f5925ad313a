/*
 * Declares a delegate taking a sender and LoginRequestEventArgs, for event handlers.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public delegate void LoginRequestEventHandler(object sender, LoginRequestEventArgs e);

}
