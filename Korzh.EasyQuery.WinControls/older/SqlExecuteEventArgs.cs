using System;
using Korzh.Utils;

namespace Korzh.EasyQuery.WinControls
{
    /// <summary>Represents the method that will handle an SQL execution event.</summary>
    public delegate void SqlExecuteEventHandler(object sender, SqlExecuteEventArgs e);

    /// <summary>
    /// Provides data for an SQL execution event.
    /// </summary>
    /// <include file='Help/WinControls.xml' path='WinControls_XML/SqlExecuteEventArgs/*'/>
    public class SqlExecuteEventArgs: EventArgs
    {
        string sql;
        ValueItemList listItems;

        /// <summary>Initializes a new instance of the SqlExecuteEventArgs class.</summary>
        /// <param name="sql"></param>
        /// <param name="listItems"></param>
        public SqlExecuteEventArgs(string sql, ValueItemList listItems)
        {
            this.sql = sql;
            this.listItems = listItems;
            if (listItems == null)
            {
                TextStorage texts = TextResources.GetTexts(null);
                throw new Exception(texts.Get("ListItemsError"));
            }
        }

        /// <summary>Gets the SQL query.</summary>
        public string SQL { get { return sql; } }

        /// <summary>Returns the valid list.</summary>
        /// <include file='Help/WinControls.xml' path='WinControls_XML/ListRequestEventArgs.ListItems/*'/>
        public ValueItemList ListItems
        {
            set { listItems = value; }
            get { return listItems; }
        }

        public string ResultXml
        {
            set { ListItems.LoadFromXml(value); }
            get { return ""; }
        }
	}
}
