/*
 * A templated row for an XPanel that holds a list of XElements and a nesting level. At
 * construction, each level indents the row by 40 px.
 */
namespace Korzh.EasyQuery.SilverlightControls {
  using System.ComponentModel;
  using System.Windows;
  using System.Windows.Controls;
  using Korzh.EasyQuery;
  using Korzh.EasyQuery.Silverlight;

  [DesignTimeVisible(false)]
  public class XRow : Control {

    public static readonly DependencyProperty ElementsProperty;
    public static readonly DependencyProperty LevelProperty;

    static XRow() {
      // The default value is one shared XElementList instance, which is why each constructor
      // assigns a fresh list.
      ElementsProperty = DependencyProperty.Register("Elements", typeof(XElementList), typeof(XRow), new PropertyMetadata(new XElementList()));
      LevelProperty = DependencyProperty.Register("Level", typeof(int), typeof(XRow), new PropertyMetadata(new int()));
    }

    public XRow() : this(0) {
      
    }

    public XRow(int level) {
      this.DefaultStyleKey = typeof(XRow);
      Level = level;
      Elements = new XElementList();
      // Level 2 adds 80 px to the left margin. This happens only here, so a later change to Level
      // doesn't move the row.
      this.Margin = new System.Windows.Thickness(this.Margin.Left + Level * 40, this.Margin.Top, this.Margin.Right, this.Margin.Bottom);
    }
        
    /// <summary>
    /// Points each current element back to this row; elements added afterwards are not updated.
    /// </summary>
    protected void SetParentForXElements() {
      foreach (XElement xel in Elements) 
        xel.ParentRow = this; 
    }
    
    public XPanel ParentPanel { get; set; }
    
    public Border RootBorder { get; set; }
    
    public XElementList Elements {
      get { return (XElementList)GetValue(ElementsProperty); }
      set { SetValue(ElementsProperty, value); }
    }

    public int Level {
      get { return (int)GetValue(LevelProperty); }
      set { SetValue(LevelProperty, value); }
    }
    
  }
}
