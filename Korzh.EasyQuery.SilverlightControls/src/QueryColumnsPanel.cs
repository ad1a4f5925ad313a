/*
 * Shows a Query's result columns as rows, lets the user add columns from a popup tree, and lets
 * the user reorder columns by dragging. Assigning Query builds the popup entries from the data
 * model and subscribes Refresh to ColumnsChanged. From then on, each column change rebuilds the
 * rows, one per column that isn't only for sorting. OnApplyTemplate finds the named parts and
 * wires the add link, the filter box and the tree; the drag handlers are hooked only if Query is
 * already set then. Choosing a leaf in the tree appends a column to the query.
 */
namespace Korzh.EasyQuery.SilverlightControls {
  using System;
  using System.ComponentModel;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Controls.Primitives;
  using System.Windows.Ink;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Media.Animation;
  using System.Windows.Browser;
  using System.Resources;
  using Korzh.EasyQuery;
  using Korzh.EasyQuery.Silverlight;
  using Korzh.EasyQuery.Shared;

  [DesignTimeVisible(true)]
  [TemplatePart(Name = "PART_TextBox", Type = typeof(ListBox))]
  [TemplatePart(Name = "PART_TreeView", Type = typeof(TreeView))]
  [TemplatePart(Name = "PART_Grid", Type = typeof(Grid))]
  [TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
  [TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
  [TemplatePart(Name = "PART_HyperlinkButton", Type = typeof(HyperlinkButton))]
  public class QueryColumnsPanel : XPanel {

    private Grid grid;
    private ListBox listBox;
    private HyperlinkButton hyperlinkButton;
    private TreeView treeView;
    private Popup popup;
    private TextBox textBox;
    /// <summary>
    /// Top-level popup entries built from the data model; both popup openers and an emptied filter
    /// put the tree back on this list.
    /// </summary>
    private ValueItemList items;
    private TextBlock textBlock;
    /// <summary>
    /// Row index captured at mouse press as the drag source; -1 means no drag is in progress.
    /// </summary>
    private int selectedIndex = -1;
    private XSortOrder sortEntities;
    /// <summary>
    /// Stored so the same delegate instances can be detached with -= when Query is replaced.
    /// </summary>
    private ColumnsChangedEventHandler queryColumnsChangedHandler;
    private ColumnsChangedEventHandler layoutColumnsChangedHandler;

    // A dependency property as the backing store for the Query property
    public static readonly DependencyProperty QueryProperty =
      DependencyProperty.Register("Query",
                                  typeof(Query),
                                  typeof(QueryColumnsPanel),
                                  new PropertyMetadata(null,
                                  new PropertyChangedCallback(QueryChanged)));

    /// <summary>
    /// Runs whenever the Query dependency property changes. It detaches both handlers from the old
    /// query, then rebuilds the popup entries and subscribes row refresh on the new one.
    /// </summary>
    private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e) {
      QueryColumnsPanel panel = o as QueryColumnsPanel;

      if (panel != null) {
        Query oldQuery = e.OldValue as Query;
        if (oldQuery != null) {
          oldQuery.ColumnsChanged -= panel.queryColumnsChangedHandler;
          oldQuery.ColumnsChanged -= panel.layoutColumnsChangedHandler;
        }
        // A null new query leaves the existing rows and popup entries as they were.
        if (panel.Query == null)
          return;
        panel.RefreshMenuItems();
        // Created once and reused, because -= only removes a delegate equal to the one that was
        // added.
        if (panel.queryColumnsChangedHandler == null)
          panel.queryColumnsChangedHandler = (obj, args) => panel.Refresh();
        panel.Query.ColumnsChanged += panel.queryColumnsChangedHandler;
      }
    }

    private void RefreshMenuItems() {
      AddItems();    
    }

    /// <summary>
    /// When the list and the add link together come within 20 px of the grid's height, row 0
    /// switches to Star so it stops growing and scrolls; otherwise it sizes to content. With a 300
    /// px list, a 20 px link and a 330 px grid, 320 &gt;= 310 gives Star.
    /// </summary>
    private void UpdatePanelLayout(){
      if (listBox == null || hyperlinkButton == null || grid == null || !IsAddRowVisible) {
        return;
      }

      if (listBox.DesiredSize.Height +
        hyperlinkButton.ActualHeight >= grid.ActualHeight - 20) {
          grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
      }
      else {
        grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
      }

      UpdateLayout();
    }

    static QueryColumnsPanel()
    {
      ResourceManager resManager = new ResourceManager("Korzh.EasyQuery.SilverlightControls.EQSilverlightMessages",
                                                       typeof(QueryPanel).Assembly);
    }

    public QueryColumnsPanel()
    {  
      this.DefaultStyleKey = typeof(QueryColumnsPanel);
      EditMode = EditModeKind.All;
      LocResources.Register(this);

      // Outside the designer, a panel loaded without a Query hides the add link and shows a single
      // red localized error row instead of columns.
      this.Loaded += new RoutedEventHandler(delegate(object obj, RoutedEventArgs args) {
        if (!DesignerProperties.GetIsInDesignMode(this) && Query == null) {
          this.IsAddRowVisible = false;
          XRow errorRow = new XRow();          
          XElement errorElement = new XElement();
          errorElement.Text = LocResources.Texts.Get("errQueryNoSet");
          errorElement.Foreground = new SolidColorBrush(Colors.Red);
          errorElement.FontSize = 16;
          errorRow.Elements.Add(errorElement);

          this.Rows.Add(errorRow);
        }
      });
    }

    public bool IsAddRowVisible { 
      // False until the template has supplied the hyperlink part.
      get {
        return hyperlinkButton != null &&
               hyperlinkButton.Visibility == Visibility.Visible;
      }
      set {
        // UpdateLayout can apply the template, which runs OnApplyTemplate and fills these fields;
        // if they are still missing the assignment is dropped.
        if (grid == null || hyperlinkButton == null) {
          UpdateLayout();
        }
        if (grid == null || hyperlinkButton == null) {
          return;
        }
        // Shown: row 0 sizes to its content above the link. Hidden: row 0 takes all the space.
        if (value) {
          grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
          hyperlinkButton.Visibility = Visibility.Visible;
        }
        else {
          grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
          hyperlinkButton.Visibility = Visibility.Collapsed;
        }
        UpdateLayout();
      }
    }

    public EditModeKind EditMode { get; set; }

    public override void OnApplyTemplate() {
      base.OnApplyTemplate();
      AttachToVisualTree();
    }

    /// <summary>
    /// Buttons and hyperlink buttons open the popup on Click; any other control opens it on left
    /// mouse button up.
    /// </summary>
    public void AddNewItemHandler(Control control) {
      if (control is Button)
        ((Button)control).Click += new RoutedEventHandler(OnControlClick);
      else if (control is HyperlinkButton)
        ((HyperlinkButton)control).Click += new RoutedEventHandler(OnControlClick);
      else
        control.MouseLeftButtonUp += new MouseButtonEventHandler(OnControlClick); ;

    }

    /// <summary>
    /// Clears the filter, shows the full list and opens the popup at the sender's bottom-left
    /// corner in root-visual coordinates. This needs the popup, tree and text box parts.
    /// </summary>
    void OnControlClick(object sender, RoutedEventArgs e) {
      if (textBox != null)
        textBox.Text = "";
      if (textBlock != null)
        textBlock.Visibility = Visibility.Collapsed;
      treeView.ItemsSource = items;
      treeView.Visibility = Visibility.Visible;
      
      Content content = System.Windows.Application.Current.Host.Content;
      Control parent = (Control)sender;
      GeneralTransform gt = parent.TransformToVisual(System.Windows.Application.Current.RootVisual);
      Point point = gt.Transform(new Point(0, parent.ActualHeight));

      // Leaves 50 px below the tree: with a 600 px host and the anchor at y 200, MaxHeight is 350.
      treeView.MaxHeight = content.ActualHeight - point.Y - 50;
      popup.HorizontalOffset = point.X;
      popup.VerticalOffset = point.Y;
      popup.Open();
      // The plug-in must have browser focus before the text box can take keyboard focus for
      // typing.
      HtmlPage.Plugin.Focus();
      textBox.Focus();
      textBox.SelectAll();
    }

    /// <summary>
    /// The lookups are nested: nothing is wired without the hyperlink part, and the popup handlers
    /// need the popup, text box and tree parts.
    /// </summary>
    void AttachToVisualTree() {

      hyperlinkButton = GetTemplateChild("PART_HyperlinkButton") as HyperlinkButton;
      if (hyperlinkButton != null) {
        hyperlinkButton.Foreground = new SolidColorBrush(Colors.Green);
        popup = GetTemplateChild("PART_Popup") as Popup;
        if (popup != null) {
          popup.Width = 120;

          textBlock = GetTemplateChild("PART_TextBlock") as TextBlock;
          if (textBlock != null)
            textBlock.Text = LocResources.Texts.Get("StrNoItemsFound");
          textBox = GetTemplateChild("PART_TextBox") as TextBox;
          treeView = GetTemplateChild("PART_TreeView") as TreeView;
          if (treeView != null && textBox != null) {
            hyperlinkButton.Click += new RoutedEventHandler(OnHyperlinkButtonClick);
            hyperlinkButton.Content = "[" + LocResources.Texts.Get("CmdClickToAddColumn") + "]";

            // A click, Enter or Space in the tree applies the selected entry.
            treeView.MouseLeftButtonUp += new MouseButtonEventHandler(
              delegate(object o, MouseButtonEventArgs e) {
                Apply();
              });

            treeView.KeyUp += new KeyEventHandler(
              delegate(object o, KeyEventArgs e) {
                if (e.Key == Key.Enter || e.Key == Key.Space)
                  Apply();
              });

            textBox.MouseLeftButtonDown += new MouseButtonEventHandler(
              delegate(object o, MouseButtonEventArgs e) {
                textBox.SelectAll();
              });

            // Escape clears and closes the popup. An empty box restores the full list. Other text
            // filters the entries and swaps the tree for the "no items" text when nothing matches.
            textBox.KeyUp += new KeyEventHandler(
              delegate(object o, KeyEventArgs e) {
                if (e.Key == Key.Escape) {
                  treeView.ItemsSource = null;
                  popup.Close();
                }
                else if (String.IsNullOrEmpty(textBox.Text)) {
                  treeView.ItemsSource = items;
                  if (textBlock != null)
                    textBlock.Visibility = Visibility.Collapsed;
                  treeView.Visibility = Visibility.Visible;
                }
                else {
                  ValueItemList el = SharedMethods.Filter(textBox.Text, items );

                  if (el.Count == 0) {
                    treeView.Visibility = Visibility.Collapsed;
                    if (textBlock != null)
                      textBlock.Visibility = Visibility.Visible;
                  }
                  else {
                    treeView.Visibility = Visibility.Visible;
                    if (textBlock != null)
                      textBlock.Visibility = Visibility.Collapsed;
                  }
                  treeView.ItemsSource = el;
                  // Generates the item containers now, so ContainerFromIndex can return the first
                  // one and it can be expanded.
                  treeView.UpdateLayout();

                  TreeViewItem item = treeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;

                  if (item != null)
                    item.IsExpanded = true;
                }
              });
          }
        }

        grid = GetTemplateChild("PART_Grid") as Grid;
        if (grid != null) {
          listBox = GetTemplateChild("PART_ListBox") as ListBox;
          if (listBox != null && Query != null) {
            // Removes any handler from an earlier template application so handlers don't pile up
            // on the same query.
            Query.ColumnsChanged -= layoutColumnsChangedHandler;
            layoutColumnsChangedHandler = new ColumnsChangedEventHandler(
              delegate(object o, ColumnsChangeEventArgs e) {
                if (!IsAddRowVisible) {
                  return;
                }
                if (listBox.DesiredSize.Height +
                    hyperlinkButton.ActualHeight >= grid.ActualHeight - 20) {
                  grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
                }
                else {
                  grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
                }
                UpdateLayout();
              }
            );
            Query.ColumnsChanged += layoutColumnsChangedHandler;
            // The true argument also delivers presses and releases the list box has already marked
            // handled.
            listBox.AddHandler(ListBox.MouseLeftButtonDownEvent, new MouseButtonEventHandler(ListBoxMouseDown), true);
            listBox.AddHandler(ListBox.MouseLeftButtonUpEvent, new MouseButtonEventHandler(ListBoxMouseUp), true);
          }
        }
      }
    }
    
    private void ListBoxMouseDown(object sender, MouseButtonEventArgs e) {
      // The row selected at press time becomes the row being dragged.
      this.selectedIndex = listBox.SelectedIndex;
      if (this.selectedIndex != -1)
        listBox.Cursor = System.Windows.Input.Cursors.Hand;
    }

    private void ListBoxMouseUp(object sender, MouseButtonEventArgs e) {
      if (this.selectedIndex != -1) {
        listBox.Cursor = System.Windows.Input.Cursors.Arrow;

        // The release position is measured from the top of the pressed row, so it can be negative
        // for upward drags.
        XRow row = (XRow)listBox.Items[this.selectedIndex];
        Point pt = e.GetPosition(row);
        // Each row is taken to occupy its height plus 6 px, counted from the pressed row. With a
        // 24 px row the step is 30, so a drop 95 px below row 0 targets index 3.
        double aveHeight = row.ActualHeight + 6;
        // Floor makes a release just above the row give -1, meaning the previous row. Max clamps
        // drags above the first row to 0. A target past the last row makes ColumnIndexOfRow return
        // -1, so no move happens.
        int destPos = Math.Max(0, this.selectedIndex + (int)Math.Floor(pt.Y / aveHeight));

        ColumnsStore list = Query.Columns;
        // Row indices skip sorting-only columns, so both indices are mapped back to positions in
        // Query.Columns before moving.
        int sourceColumn = ColumnIndexOfRow(this.selectedIndex);
        int destColumn = ColumnIndexOfRow(destPos);
        if (sourceColumn != -1 && destColumn != -1) {
          list.Move(sourceColumn, destColumn);
        }

        this.selectedIndex = -1;
      }
    }

    /// <summary>
    /// Counts down only visible columns. For columns [A, S (sorting only), B], row 1 maps to index
    /// 2. Returns -1 when the row index is out of range.
    /// </summary>
    private int ColumnIndexOfRow(int rowIndex) {
      int index = 0;
      foreach (Column column in Query.Columns) {
        if (!column.IsJustSorting) {
          if (rowIndex == 0)
            return index;
          rowIndex--;
        }
        index++;
      }
      return -1;
    }

    private void Apply() {
      // Only leaf entries add a column; clicking an entry that has children does nothing.
      if (treeView.SelectedItem != null) {
        ValueItem item = treeView.SelectedItem as ValueItem;
        if (item != null && item.Children.Count == 0) {
          // The entry's Value is looked up as an attribute full name in the model's entity tree.
          EntityAttr attrObject = this.Query.Model.EntityRoot.FindAttribute(EntityAttrProp.FullName, item.Value);

          Column column = Query.CreateColumn();
          column.Expr = Query.CreateEntityAttrExpr(Query.Model, attrObject);

          Query.Columns.Add(column);

          treeView.ItemsSource = null;
          popup.Close();

          // Scrolls to and selects the last entry of the list box's XRowList.
          if (listBox != null) {
            XRowList elementsList = (XRowList)listBox.ItemsSource;
            listBox.ScrollIntoView(elementsList[elementsList.Count - 1]);

            listBox.SelectedIndex = elementsList.Count - 1;
          }
        }
      }
    }

    /// <summary>
    /// Same as OnControlClick, but anchored 20 px below the link's top. It also caps the width so
    /// the tree ends 10 px before the host's right edge.
    /// </summary>
    private void OnHyperlinkButtonClick(object sender, RoutedEventArgs e) {
      if (textBox != null)
        textBox.Text = "";
      if (textBlock != null)
        textBlock.Visibility = Visibility.Collapsed;
      treeView.ItemsSource = items;
      treeView.Visibility = Visibility.Visible;
      
      Content content = System.Windows.Application.Current.Host.Content;

      GeneralTransform gt = hyperlinkButton.TransformToVisual(System.Windows.Application.Current.RootVisual);
      Point point = gt.Transform(new Point(0, 20));

      treeView.MaxHeight = content.ActualHeight - point.Y - 50;
      treeView.MaxWidth = content.ActualWidth - point.X - 10;
      popup.HorizontalOffset = point.X;
      popup.VerticalOffset = point.Y;
      popup.Open();
      HtmlPage.Plugin.Focus();
      textBox.Focus();
      textBox.SelectAll();
    }
    
    /// <summary>
    /// Rebuilds both the popup entries and the rows after the model changes; does nothing while the
    /// query has no model.
    /// </summary>
    public void UpdateModelInfo() {
      if (Query.Model == null)
        return;

      AddItems();
      Refresh();
    }

    private void AddItems() {
      //create new ValueItems
      items = SharedMethods.CreateQCValueItemsFromDataModel(Query.Model) ;
      // Only the top-level list is reordered by Text; with no sort order set, the model's order is
      // kept.
      if (sortEntities == XSortOrder.Ascending) {
        items = new ValueItemList(items.OrderBy(item => item.Text));
      }
      else if (sortEntities == XSortOrder.Descending) {
        items = new ValueItemList(items.OrderByDescending(item => item.Text));
      }
    }

    private void Refresh() {
      // Clears every row and recreates it from the columns, so any state held by the old rows is
      // lost.
      if (Rows == null || Query == null) {
        return;
      }
      
      Rows.Clear();
      
      foreach (Column column in Query.Columns) {
        if (column.IsJustSorting) {
          continue;
        }

        // Aggregate expressions get an AggrColumnRow; all other expressions get a SimpleColumnRow.
        // Each new row is given this panel as its parent.
        if (column.Expr is AggrFuncExpr) {
          Rows.Add(new AggrColumnRow(column, EditMode) { ParentPanel = this });
        }
        else {
          Rows.Add(new SimpleColumnRow(column, EditMode) { ParentPanel = this });
        }
      }
      UpdateLayout();
    }

    public XSortOrder SortEntities {
        get { return sortEntities; }
        // Rebuilds the popup items in the new order when Query is already set.
        set {  sortEntities = value; if (Query != null) RefreshMenuItems() ;}
    }

    private void OnNewRowMenuItemClick(object sender, RoutedEventArgs e) {

    }
    
   private void OnNewRowHyperlinkClick(object sender, RoutedEventArgs e) {

    }
    
    public Query Query {
      get { return (Query)GetValue(QueryProperty); }
      set {
        // Only the first non-null assignment through this setter fills the rows here. Later
        // assignments just store the value.
        if (this.Query == null && value != null) {
          // Set the underlying dependency property
          SetValue(QueryProperty, value);
          // SetValue has already run QueryChanged, so the popup entries and the ColumnsChanged
          // subscription exist before this first build. Bindings and XAML set the property
          // directly and skip this call.
          Refresh();
        }
        else {
          SetValue(QueryProperty, value);
        }
      }
    }    

    /// <summary>
    /// Passed unchanged to every row the panel creates; the panel itself never branches on it.
    /// </summary>
    public enum EditModeKind {
      All = 0,
      FixedList = 1,
      FixedColumns = 2,
      FixedColumnsDontMove = 3,
      SortingOnly = 4,
      OrderOnly = 5,
      None = 6
    }
  }
}
