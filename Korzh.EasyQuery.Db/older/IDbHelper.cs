/*
 * Declares the event handler signature used for login requests.
 */
using Korzh.EasyQuery.Metadata;


namespace Korzh.EasyQuery.Db
{
    public delegate void LoginRequestEventHandler(object sender, LoginRequestEventArgs e);
}
