using System.Windows.Forms;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>
    /// Provide a way to customize the column row.
    /// </summary>
    public interface IColumnRowCreator
    {
        /// <summary>
        /// Create an instance of ColumnRow.
        /// Called by the QueryColumnPanel when a new column row should be created.
        /// </summary>
        /// <param name="panel">The QueryColumnPanel requesting the ColumnRow</param>
        /// <param name="column">The Column to represent</param>
        /// <param name="useCheckBox">
        /// Indicate whether the returned ColumnRow should contains the CheckBox.
        /// Used by the panel to createing hidden, mandatory and group columns.
        /// </param>
        /// <returns>Return a new instance of ColumnRow</returns>
        ColumnRow Create(QueryColumnsPanel panel, Column column, bool useCheckBox);
        /// <summary>
        /// Return the text of the caption.
        /// </summary>
        /// <param name="panel">The QueryColumnPanel requesting the caption</param>
        /// <returns>The caption text</returns>
        string GetCaption(QueryColumnsPanel panel);
    }
}
