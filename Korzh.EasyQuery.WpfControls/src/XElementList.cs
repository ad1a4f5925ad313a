/*
 * Observable list of XElement that raises change notifications when elements are added, removed or
 * moved.
 */
namespace Korzh.EasyQuery.WpfControls 
{
    public class XElementList : System.Collections.ObjectModel.ObservableCollection<XElement>
    {
        public XElementList() {
        }
    }
}
