/*
 * Describes database fields: name, size, data type and ordinal position. The list of fields can
 * keep itself ordered by Position as items are inserted.
 */
using System.Collections.ObjectModel;
using System.Windows;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbFieldInfo
    {
        private string name;
        private long size;
        private DataType fieldType;
        private int _position;

        public DbFieldInfo()
        {
        }

        #region Public Properties
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public long Size
        {
            get { return size; }
            set { size = value; }
        }

        public DataType FieldType
        {
            get { return fieldType; }
            set { fieldType = value; }
        }

        public int Position
        {
            get { return _position; }
            set { _position = value; }
        }

        #endregion

        public override string ToString()
        {
            return name;
        }
    }

    public class DbFieldInfoList : Collection<DbFieldInfo>
    {
        /// <summary>
        /// When true, every insertion ignores the requested index and places the item by Position.
        /// Turning the flag on later does not reorder existing items.
        /// </summary>
        private bool _sortedByPosition;

        public DbFieldInfoList()
        {
        }

        public bool SortedByPosition
        {
            get { return _sortedByPosition; }
            set { _sortedByPosition = value; }
        }

        protected override void InsertItem(int index, DbFieldInfo item)
        {
            if (_sortedByPosition)
            {
                // Scans to the first item with a strictly greater Position, so equal positions go
                // after existing ones. For example, inserting Position 3 into positions 1, 3, 5
                // gives index 2. Add also goes through here.
                for (index = 0; index < this.Count; index++)
                    if (item.Position < this[index].Position)
                        break;
            }
            base.InsertItem(index, item);
        }

    }
}
