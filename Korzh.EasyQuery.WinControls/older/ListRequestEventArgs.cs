using System;
using System.Resources;
using Korzh.Utils;

namespace Korzh.EasyQuery.WinControls
{
	/// <summary>Represents the method that will handle the <see cref="ValueList.ListRequest"/> event.</summary>
	/// include file='Help/WinControls.xml' path='WinControls_XML/ListRequestEventHandler/*'/>
	public delegate void ListRequestEventHandler(object sender, ListRequestEventArgs e);

	/// <summary>
	/// Provides data for the <see cref="ValueList.ListRequest">ListRequest</see> event.
	/// </summary>
	/// <include file='Help/WinControls.xml' path='WinControls_XML/ListRequestEventArgs/*'/>
	public class ListRequestEventArgs: EventArgs
	{
		string listName;
		ValueItemList listItems;

		/// <summary>Gets the List name.</summary>
		/// <include file='Help/WinControls.xml' path='WinControls_XML/ListRequestEventArgs.ListName/*'/>
		public string ListName { get { return listName; } }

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

        public object Data { get; set; }

		/// <summary>Initializes a new instance of the ListRequestEventArgs class.</summary>
		/// <param name="listName"></param>
		/// <param name="listItems"></param>
        public ListRequestEventArgs(string listName, ValueItemList listItems)
        {
            this.listName = listName;
            this.listItems = listItems;
            if (listItems == null)
            {
                ResourceManager resourceManager = new ResourceManager("Korzh.EasyQuery.WinControls.EQWinMessages", typeof(QueryColumnsPanel).Assembly);
                TextStorage ts = new TextStorage((ResourceManager)null);
                ts.LoadFromResources(resourceManager);

                throw new Exception(ts.Get("ListItemsError"));
            }
        }
	}
}
