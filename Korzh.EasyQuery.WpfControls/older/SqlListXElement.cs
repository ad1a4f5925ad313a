/*
 * List element that asks its ancestors for its values by raising a bubbling SqlListRequest routed
 * event once it is loaded. The static constructor registers that event and the default style key.
 * Each instance starts with an empty ValueItemList and, on Loaded, wraps the inherited sql value
 * and Items in SqlExecuteEventArgs so a handler can fill the list. Create and TagName satisfy
 * ICreator, giving a new instance and the tag "SqlList".
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Korzh.EasyQuery.WpfControls {
    [TemplatePart(Name = "PART_TextBlock", Type = typeof(TextBlock))]
    [Obsolete("Use ListXElement control instead")]
    public class SqlListXElement : ListXElement, ICreator {
        public SqlListXElement() {
            this.Items = new ValueItemList();
            // WPF can raise Loaded more than once, for example when the element is re-added to a
            // visual tree, and the request is sent again each time.
            this.Loaded += (o, e) => {
                SqlExecuteEventArgs e2 = new SqlExecuteEventArgs(sql, Items, SqlListRequestEvent);
                RaiseEvent(e2);
            };
        }

        static SqlListXElement() {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(SqlListXElement), new FrameworkPropertyMetadata(typeof(SqlListXElement)));
            SqlListRequestEvent = EventManager.RegisterRoutedEvent("SqlListRequest",
                RoutingStrategy.Bubble, typeof(SqlListRequestEventHandler), typeof(SqlListXElement));
        }

        public delegate void SqlListRequestEventHandler(object sender, SqlExecuteEventArgs e);

        public static readonly RoutedEvent SqlListRequestEvent;

        // Provide CLR accessors for the event
        public event SqlListRequestEventHandler SqlListRequest {
            add { AddHandler(SqlListRequestEvent, value); }
            remove { RemoveHandler(SqlListRequestEvent, value); }
        }

        public override XElement Create() {
            return new SqlListXElement();
        }

        #region ICreator Members

        public string TagName {
            get { return "SqlList"; }
        }

        #endregion
    }
}
