/*
 * Signature for handlers that receive a sender and ValueRequestEventArgs.
 */
namespace Korzh.EasyQuery.WpfControls
{
    public delegate void ValueRequestEventHandler(object sender, ValueRequestEventArgs e);
}
