using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;

namespace Korzh.EasyQuery.WpfControls
{
    //=============================================
    // XElementList class
    //=============================================
    public class XElementList: ObservableCollection<XElement>
    {
        
    }


    //=============================================
    // XRowList class
    //=============================================
    public class XRowList : ObservableCollection<XRow>
    {
        
    }

}
