/*
 * Observable list of row elements that raises change notifications.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.SilverlightControls
{
    [System.ComponentModel.DesignTimeVisible(false)]
    public class XElementList : ObservableCollection<XElement> { }
}
