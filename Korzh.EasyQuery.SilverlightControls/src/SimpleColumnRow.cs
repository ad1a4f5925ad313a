/*
 * Builds one editable row for a query column: a column button, a dropdown of data-model attributes
 * for the base expression, a fixed label, an editable caption and a sorting dropdown. Each
 * editor's ValueChanged handler checks EditMode at the moment of the change. It either writes the
 * new value back to Column or, when the mode forbids that edit, calls Column.Parent.EndUpdate()
 * instead. The constructor must set Column before filling the attribute list, since that step
 * reads Column.Model and Column.BaseAttr.
 */
using System.Windows;

using Korzh.EasyQuery.Silverlight;
using System.Windows.Controls;
using System.ComponentModel;
using Korzh.EasyQuery.Shared;
using System;

namespace Korzh.EasyQuery.SilverlightControls
{
	[DesignTimeVisible(false)]
	public class SimpleColumnRow : XRow
	{
		public static readonly DependencyProperty ColumnProperty = DependencyProperty.Register("Column", typeof(Column), typeof(SimpleColumnRow),
			new PropertyMetadata(null));

		public QueryColumnsPanel.EditModeKind EditMode { get; set; }

		/// <summary>
		/// Defaults to EditModeKind.All, under which caption, base attribute and sorting can all be
		/// changed.
		/// </summary>
		public SimpleColumnRow(Column column)
			:this(column, QueryColumnsPanel.EditModeKind.All){}


		private ListXElement sorting = new ListXElement(true);
		private ListXElement baseExpr = new ListXElement();
		private EditXElement title = new EditXElement();

		public SimpleColumnRow(Column column, QueryColumnsPanel.EditModeKind mode)
		{
			EditMode = mode;

			DefaultStyleKey = typeof(SimpleColumnRow);
			Column = column;

			FillElementByEntityTree();

			title.Text = column.Caption;
			title.ValueChanged += (newValue, newText) =>
			                      	{
			                      		// Caption edits are stored except in None, OrderOnly and
			                      		// SortingOnly modes.
			                      		if (EditMode == QueryColumnsPanel.EditModeKind.None || 
											EditMode == QueryColumnsPanel.EditModeKind.OrderOnly ||
											EditMode == QueryColumnsPanel.EditModeKind.SortingOnly)
			                      		{
			                      			Column.Parent.EndUpdate();
			                      		}
			                      		else
			                      		{
			                      			Column.Caption = newText;
			                      		}
			                      	};
			baseExpr.ValueChanged += (newValue, newText) =>
			                          	{
			                          		// newValue is an attribute ID taken from the list
			                          		// filled by FillElementByEntityTree; it is looked up
			                          		// in the entity tree and the column's expression is
			                          		// rebuilt from that attribute.
			                          		if (EditMode == QueryColumnsPanel.EditModeKind.FixedList ||
			                          		    EditMode == QueryColumnsPanel.EditModeKind.All)
			                          		{
			                          			var attr = Column.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, newValue);
															Column.Expr = (EqExpression)column.ParentQuery.CreateEntityAttrExpr(Column.Model, attr);
			                          		}
			                          		else
			                          		{
			                          			Column.Parent.EndUpdate();
			                          		}
			                          	};

			// Item values are SortDirection names parsed case-insensitively by the sorting
			// handler, so "Descending" becomes SortDirection.Descending.
			sorting.Items.Add(new ValueItem("None", LocResources.Texts.Get("CmdNone")));
			sorting.Items.Add(new ValueItem("Ascending", LocResources.Texts.Get("CmdAscending")));
			sorting.Items.Add(new ValueItem("Descending", LocResources.Texts.Get("CmdDescending")));
			// The resource key is "Cmd" plus the enum name, e.g. Ascending gives "CmdAscending",
			// the same text as the matching item.
			sorting.Text = LocResources.Texts.Get("Cmd" + column.Sorting);
			sorting.Value = column.Sorting.ToString();
			sorting.ValueChanged += (newValue, newText) =>
			                        	{
			                        		// Sorting is written back in FixedList,
			                        		// FixedColumnsDontMove, All and SortingOnly modes.
			                        		if (EditMode == QueryColumnsPanel.EditModeKind.FixedList ||
			                        		    EditMode == QueryColumnsPanel.EditModeKind.FixedColumnsDontMove ||
			                        		    EditMode == QueryColumnsPanel.EditModeKind.All ||
												EditMode == QueryColumnsPanel.EditModeKind.SortingOnly)
			                        		{
			                        			Column.Sorting = (SortDirection) Enum.Parse(typeof (SortDirection), newValue, true);
			                        		}
			                        		else
			                        		{
			                        			Column.Parent.EndUpdate();
			                        		}
			                        	};

			var at = new XElement {Text = LocResources.Texts.Get("MsgAs")};

			Elements.Add(new ColumnButton(Column, EditMode));
			Elements.Add(baseExpr);
			Elements.Add(at);
			Elements.Add(title);
			Elements.Add(sorting);
		
			// Called last, once all five elements are in Elements.
			SetParentForXElements();
		}


		private void FillElementByEntityTree()
		{
			baseExpr.Items.Clear();
			baseExpr.Items = SharedMethods.CreateQCValueItemsFromDataModel(Column.Model);
			baseExpr.Text = Column.BaseAttr.Caption;
			// Value is the base attribute's ID so it matches the item values used by the
			// base-expression handler.
			baseExpr.Value = Column.BaseAttr.ID;
		}

		public Column Column
		{
			get { return (Column) GetValue(ColumnProperty); }
			set { SetValue(ColumnProperty, value); }
		}
	}
}
