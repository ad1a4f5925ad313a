/*
 * Displays a query's sorted columns as rows and lets the user add, re-sort and reorder them. A
 * link at the top opens a popup with a tree of data-model attributes that the text box filters as
 * the user types; choosing a leaf adds it as an ascending sort-only column. Pressing a row in the
 * list box and releasing it further down or up moves that column in Query.SortedColumns. Refresh
 * rebuilds every row from the query and runs whenever the query reports a change in columns,
 * conditions or sort order. The template parts used by the popup handlers are looked up in
 * OnApplyTemplate.
 */
#region Using directives

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Browser;

using Korzh.EasyQuery.Silverlight;
using Korzh.EasyQuery.Shared;

#endregion

namespace Korzh.EasyQuery.SilverlightControls
{
    [TemplatePart(Name = "PART_TreeView", Type = typeof (TreeView))]
    [TemplatePart(Name = "PART_Grid", Type = typeof (Grid))]
	[TemplatePart(Name = "PART_ListBox", Type = typeof(ListBox))]
	[TemplatePart(Name = "PART_TextBox", Type = typeof(ListBox))]
	[TemplatePart(Name = "PART_Popup", Type = typeof(Popup))]
    [DesignTimeVisible(true)]
    public class SortColumnsPanel : XPanel
    {
		/// <summary>
		/// Template parts; they stay null until OnApplyTemplate finds them, and the popup handlers
		/// assume treeView, textBox and popup were found.
		/// </summary>
		private Grid grid;
		private ListBox listBox;
		private HyperlinkButton hyperlinkButton;
		private TreeView treeView;
		private Popup popup;
		private TextBox textBox;

		/// <summary>
		/// Full attribute tree from the model, rebuilt by AddItems; it is shown when the filter
		/// text is empty and is the input to every filter.
		/// </summary>
		private ValueItemList items;
		private TextBlock textBlock;
		private XSortOrder sortEntities;

		public static readonly DependencyProperty QueryProperty = DependencyProperty.Register("Query", typeof(Query), typeof(SortColumnsPanel),
			new PropertyMetadata(null,
				new PropertyChangedCallback(QueryChanged)));

		/// <summary>
		/// When a non-null Query is assigned, rebuilds the attribute items and subscribes Refresh
		/// to the query's condition, column and sort-order changes.
		/// </summary>
		private static void QueryChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
		{
			var panel = o as SortColumnsPanel;
			if (panel != null && panel.Query != null)
			{
				panel.RefreshMenuItems();
				panel.Query.ConditionsChanged += (obj, args) => panel.Refresh();
				panel.Query.ColumnsChanged += (obj, args) => panel.Refresh();
				panel.Query.SortOrderChanged += (obj, args) => panel.Refresh();
			}
		}

		private void RefreshMenuItems()
		{
			AddItems();
		}

		/// <summary>
		/// Index of the row pressed in the list box, or -1 when no reorder is under way; set on
		/// mouse down and reset on mouse up.
		/// </summary>
		private int selectedIndex = -1;

		public SortColumnsPanel()
		{
			DefaultStyleKey = typeof (SortColumnsPanel);
			LocResources.Register(this);
		}

		void OnXElementValueChanged(object sender, RoutedEventArgs e)
		{
			Refresh();
		}

		public override void OnApplyTemplate()
		{
            base.OnApplyTemplate();
            AttachToVisualTree();
        }

		#region Private Methods

		/// <summary>
		/// Lets another control open the same attribute popup: buttons and hyperlink buttons
		/// through Click, any other control through MouseLeftButtonUp.
		/// </summary>
		public void AddNewItemHandler(Control control)
		{
			if (control is Button)
			{
				(control as Button).Click += OnControlClick;
			}
			else if (control is HyperlinkButton)
			{
				(control as HyperlinkButton).Click += OnControlClick;
			}
			else
			{
				control.MouseLeftButtonUp += OnControlClick;
			}
		}

		void OnControlClick(object sender, RoutedEventArgs e)
		{
			if (textBox != null)
				textBox.Text = "";
			if (textBlock != null)
				textBlock.Visibility = Visibility.Collapsed;

			treeView.ItemsSource = items;
			treeView.Visibility = Visibility.Visible;

			var content = Application.Current.Host.Content;
			var control = (Control)sender;
			// Takes the control's bottom-left corner so the popup opens just below it. The tree's
			// height is capped at the space left beneath, less 50 pixels, e.g. a 600-pixel host
			// with the corner at 400 gives 150.
			var offset = control.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, control.ActualHeight));

			treeView.MaxHeight = content.ActualHeight - offset.Y - 50;

			popup.HorizontalOffset = offset.X;
			popup.VerticalOffset = offset.Y;

            Extensions.Open(popup);

			HtmlPage.Plugin.Focus();
			textBox.Focus();
			textBox.SelectAll();
		}

		public bool IsAddRowVisible
		{
			get { return hyperlinkButton != null && hyperlinkButton.Visibility == Visibility.Visible; }
			set
			{
				if (grid == null || hyperlinkButton == null)
					// to get the parts
					this.UpdateLayout();

				if (grid != null && hyperlinkButton != null)
				{
					if (value)
					{
						// While the add link is shown, row 0 sizes to its content; once it is
						// hidden, row 0 takes the grid's remaining space.
						grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
						hyperlinkButton.Visibility = Visibility.Visible;
					}
					else
					{
						grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
						hyperlinkButton.Visibility = Visibility.Collapsed;
					}
					UpdateLayout();
				}
			}
		}

		private void AttachToVisualTree()
		{
			hyperlinkButton = GetTemplateChild("PART_HyperlinkButton") as HyperlinkButton;

			if (hyperlinkButton != null)
			{
				hyperlinkButton.Foreground = new SolidColorBrush(Colors.Green);
				popup = GetTemplateChild("PART_Popup") as Popup;

				if (popup != null)
				{
					popup.Width = 120;

					textBlock = GetTemplateChild("PART_TextBlock") as TextBlock;
					if (textBlock != null)
					{
						textBlock.Text = LocResources.Texts.Get("StrNoItemsFound");
					}

					textBox = GetTemplateChild("PART_TextBox") as TextBox;
					treeView = GetTemplateChild("PART_TreeView") as TreeView;

					// Popup handlers are attached only when both the tree and the text box exist,
					// since each handler uses both.
					if (treeView != null && textBox != null)
					{
						hyperlinkButton.Click += OnHyperlinkButtonClick;

						hyperlinkButton.Content = "[" + LocResources.Texts.Get("CmdClickToAddColumn") + "]";

						// Apply ignores entity nodes, so a click on a node with children leaves
						// the popup open.
						treeView.MouseLeftButtonUp += (o, e) => Apply();
						treeView.KeyUp += (o, e) =>
						{
							//press enter || press space
							if (e.Key == Key.Enter || e.Key == Key.Space)
							{
								Apply();
							}
						};
						textBox.KeyUp += (o, e) =>
						{
							//press ESC
							if (e.Key == Key.Escape)
							{
								treeView.ItemsSource = null;
								popup.Close();
								return;
							}

							// Empty text restores the full tree and hides the no-match message.
							if (string.IsNullOrEmpty(textBox.Text))
							{
								treeView.ItemsSource = items;
								if (textBlock != null)
									textBlock.Visibility = Visibility.Collapsed;
								treeView.Visibility = Visibility.Visible;
								return;
							}

							var result = SharedMethods.Filter(textBox.Text, items);
							if (result.Count == 0)
							{
								treeView.Visibility = Visibility.Collapsed;
								if (textBlock != null)
									textBlock.Visibility = Visibility.Visible;
							}
							else
							{
								treeView.Visibility = Visibility.Visible;
								if (textBlock != null)
									textBlock.Visibility = Visibility.Collapsed;
							}

							treeView.ItemsSource = result;
							// UpdateLayout creates the item containers, so the first result's
							// container can be fetched and expanded to show its matches.
							treeView.UpdateLayout();

							var item = treeView.ItemContainerGenerator.ContainerFromIndex(0) as TreeViewItem;
							if (item != null)
							{
								item.IsExpanded = true;
							}
						};
					}

					grid = GetTemplateChild("PART_Grid") as Grid;
					if (grid != null)
					{
						listBox = GetTemplateChild("PART_ListBox") as ListBox;

						// These handlers are attached only if Query is already set when the
						// template is applied.
						if (listBox != null && Query != null)
						{
							Query.ColumnsChanged += (o, e) =>
							{
								if (!IsAddRowVisible)
									return;

								// When the list plus the link come within 20 pixels of the grid's
								// height, row 0 is limited to the grid's space; otherwise it sizes
								// to its content.
								if (listBox.DesiredSize.Height + hyperlinkButton.ActualHeight >= grid.ActualHeight - 20)
									grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
								else
									grid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Auto);
								UpdateLayout();
							};

							// The last argument true makes these handlers run even when the mouse
							// event was already marked handled, as list box items may do.
							listBox.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(ListBoxMouseDown), true);
							listBox.AddHandler(UIElement.MouseLeftButtonUpEvent, new MouseButtonEventHandler(ListBoxMouseUp), true);
						}
					}
				}
			}
		}

		void ListBoxMouseDown(object sender, MouseButtonEventArgs e)
		{
			selectedIndex = listBox.SelectedIndex;
			if (selectedIndex != -1)
			{
				listBox.Cursor = Cursors.Hand;
			}
		}

		private void ListBoxMouseUp(object sender, MouseButtonEventArgs e)
		{
			if (selectedIndex != -1)
			{
				listBox.Cursor = Cursors.Arrow;

				var item = (XRow)listBox.Items[selectedIndex];
				var position = e.GetPosition(item);
				// Row pitch is the row height plus 6 pixels of spacing, so the drop index is the
				// pressed row's index plus its Y offset from that row divided by pitch. For example,
				// 30-pixel rows give a pitch of 36, and a drop 80 pixels below row 0 lands at index 2.
				var height = item.ActualHeight + 6;
				var index = Math.Max(0, selectedIndex + (int)Math.Floor(position.Y / height));

				var columns = Query.SortedColumns;

				// Max clamps a drop above the first row to index 0. A drop past the last row gives
				// an out-of-range index and leaves the order unchanged, e.g. three columns and
				// index 3.
				if (columns.Count > index)
					columns.Move(selectedIndex, index);

				selectedIndex = -1;
			}
		}

		void Apply()
		{
			if (treeView.SelectedItem != null)
			{
				var item = treeView.SelectedItem as ValueItem;
				// Only leaf items, whose Value is an attribute ID, become columns; entity nodes
				// with children are ignored.
				if (item != null && item.Children.Count == 0)
				{
					var attr = Query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, item.Value);
					var col = Query.CreateColumn();
					col.Expr = (EqExpression)Query.CreateEntityAttrExpr(Query.Model, attr);
					col.Sorting = SortDirection.Ascending;
					Query.JustSortedColumns.Add(col);

					//close the popup window
					treeView.ItemsSource = null;
					popup.Close();

					if (listBox != null)
					{
						var columns = (XRowList) listBox.ItemsSource;
						// The new row is taken to be the last one in the list box's rows, which is
						// scrolled into view and selected.
						listBox.ScrollIntoView(columns[columns.Count - 1]);
						listBox.SelectedIndex = columns.Count - 1;
					}
				}
			}
		}

		void OnHyperlinkButtonClick(object sender, RoutedEventArgs e)
		{
			if (textBox != null)
				textBox.Text = "";
			if (textBlock != null)
				textBlock.Visibility = Visibility.Collapsed;

			treeView.ItemsSource = items;
			treeView.Visibility = Visibility.Visible;

			var content = Application.Current.Host.Content;
			// The popup starts 20 pixels below the link's top-left corner, and the tree is bounded
			// by the host's remaining height less 50 and remaining width less 10.
			var offset = hyperlinkButton.TransformToVisual(Application.Current.RootVisual).Transform(new Point(0, 20));

			treeView.MaxHeight = content.ActualHeight - offset.Y - 50;
			treeView.MaxWidth = content.ActualWidth - offset.X - 10;

			popup.HorizontalOffset = offset.X;
			popup.VerticalOffset = offset.Y;

            Extensions.Open(popup);
		
			HtmlPage.Plugin.Focus();
			textBox.Focus();
			textBox.SelectAll();
		}

		#endregion

		#region Public Methods

		public void UpdateModelInfo()
		{
			// Query must be set before this call, since its Model is read; a null model leaves
			// items and rows as they are.
			if (Query.Model == null)
				return;
			AddItems();
			Refresh();
		}

		#endregion

		#region Properties

		private void AddItems()
		{
			items = SharedMethods.CreateQSValueItemsFromDataModel(Query.Model);

			// Any other SortEntities value keeps the model's order.
			if (sortEntities == XSortOrder.Ascending)
			{
				items = new ValueItemList(items.OrderBy(item => item.Text));
			}
			else if (sortEntities == XSortOrder.Descending)
			{
				items = new ValueItemList(items.OrderByDescending(item => item.Text));
			}
		}

		public XSortOrder SortEntities
		{
			get { return sortEntities; }
			set
			{
				sortEntities = value;
				// Setting this rebuilds the tree items at once when Query is already set.
				if (Query != null)
					RefreshMenuItems();
			}
		}

		private void Refresh()
		{
			if (Rows == null || Query == null)
				return;

			Rows.Clear();

			XRow tr;
			ListXElement item;

			foreach (var column in Query.SortedColumns)
			{
				// Sort-only columns get their own row type; other columns get a row built here
				// with a sort button, the caption and a sorting list.
				if (column.IsJustSorting)
				{
					Rows.Add(new SimpleSortingRow(column) { ParentPanel = this });
				}
				else
				{
					tr = new XRow{ParentPanel = this};

					// Tag keeps the column that each generic row stands for.
					tr.Tag = column;

					tr.Elements.Add(new SortingButton(column));

					var button = new XElement
					                 {
					                     Text = column.Caption
					                 };
					tr.Elements.Add(button);

					item = new ListXElement(true)
					{
						Text = LocResources.Texts.Get("Cmd" + column.Sorting),
						Value = column.Sorting.ToString()
					};
					// Unlike the column row's list, this one offers no None choice; the chosen
					// name is parsed straight into column.Sorting.
					item.Items.Add(new ValueItem("Ascending", LocResources.Texts.Get("CmdAscending")));
					item.Items.Add(new ValueItem("Descending", LocResources.Texts.Get("CmdDescending")));
					item.ValueChanged += (newValue, newText) =>
					                         {
					                             column.Sorting = (SortDirection)Enum.Parse(typeof(SortDirection), newValue, true);
					                         };
					tr.Elements.Add(item);

					Rows.Add(tr);
				}
			}
		}

		public Query Query
		{
			get { return (Query) GetValue(QueryProperty); }
			set
			{
				// Only the first non-null assignment also subscribes Refresh to SortOrderChanged
				// and ColumnsChanged here and refreshes at once; SetValue also runs QueryChanged.
				if (Query == null && value != null)
				{
					SetValue(QueryProperty, value);

					Query.SortOrderChanged += (o, e) => Refresh();
					Query.ColumnsChanged += (o, e) => Refresh();

					Refresh();
				}
				else
					SetValue(QueryProperty, value);
            }
        }

		#endregion
	}
}
