/*
 * Routed event arguments that carry an SQL string and the ValueItemList a handler is expected to
 * fill. The constructor rejects a null list with a localized exception. Setting ResultXml loads
 * the XML into the current ListItems, while reading ResultXml always returns an empty string.
 */
using System;
using System.Windows;

namespace Korzh.EasyQuery.WpfControls 
{
    public class SqlExecuteEventArgs : RoutedEventArgs 
    {
        private string sql;
        private ValueItemList listItems;

        public SqlExecuteEventArgs(string sql, ValueItemList listItems, RoutedEvent routedEvent) : base(routedEvent) {
            this.sql = sql;
            this.listItems = listItems;
            if (listItems == null) {
                throw new Exception(QueryPanel.Texts.Get("errListItemsParemeter"));
            }
        }

        public string SQL {
            get { return sql; }
        }

        public ValueItemList ListItems {
            get { return listItems; }
            set { listItems = value; }
        }

        public string ResultXml {
            get { return string.Empty; }
            set { ListItems.LoadFromXml(value); }
        }
    }
}
