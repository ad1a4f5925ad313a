/*
 * Holds the observable list of XRow controls that make up a query view. It also fixes the
 * per-level indent that rows add to their left margin.
 */
using System.Windows;
using System.Windows.Controls;

namespace Korzh.EasyQuery.WpfControls
{
    public class XPanel : Control
    {
        public static readonly DependencyProperty RowsProperty;
        /// <summary>
        /// Units of left margin per Level: a row at Level 3 is indented by 120.
        /// </summary>
        public const int VisualOffsetPerLevel = 40;

        static XPanel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(
                     typeof(XPanel),
                     new FrameworkPropertyMetadata(typeof(XPanel)));

            RowsProperty = DependencyProperty.Register("Rows", typeof(XRowList), typeof(XPanel));


        }

        public XPanel()
        {
            this.Rows = new XRowList();
        }


        public XRowList Rows
        {
            get
            {
                return (XRowList)GetValue(RowsProperty);
            }
            set
            {
                SetValue(RowsProperty, value);
            }
        }


    }
}
