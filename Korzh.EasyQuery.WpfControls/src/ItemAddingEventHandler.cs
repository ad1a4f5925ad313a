/*
 * Signature for handlers that receive a sender and ItemAddingEventArgs.
 */
namespace Korzh.EasyQuery.WpfControls
{
    public delegate void ItemAddingEventHandler(object sender, ItemAddingEventArgs e);

}
