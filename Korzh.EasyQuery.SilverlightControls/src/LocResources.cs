/*
 * Gives access to the localized text storage and keeps a list of registered panels. Refresh pushes
 * new texts into the static defaults and redraws every registered panel. Panels must call Register
 * for Refresh to reach them.
 */
using System.Windows.Controls;
using System.Collections.Generic;
using Korzh.Utils;

namespace Korzh.EasyQuery.SilverlightControls
{
    public static class LocResources
    {
        static List<Control> panels;


        static LocResources()
        {
            panels = new List<Control>();
        }

        public static void Register(Control panel)
        {
            panels.Add(panel);
        }

        /// <summary>
        /// Fetched from TextResources on every access rather than cached here.
        /// </summary>
        public static TextStorage Texts
        {
            get
            {
                return TextResources.GetTexts(null);
            }
        }

        /// <summary>
        /// Updates the shared "no items" and "click here" texts first, so the redrawn panels pick
        /// them up.
        /// </summary>
        public static void Refresh()
        {
            ListXElement.MsgNoItemsFound = Texts.Get("StrNoItemsFound");
            XElement.EmptyText = Texts.Get("StrClickHere");

            panels.ForEach(delegate(Control p)
            {
                // Reapplies the template of every registered panel except an EntitiesPanel. For a
                // QueryPanel holding a query, it also calls EndUpdate on the columns and the
                // sorted columns and refreshes the root condition.
                if (!(p is EntitiesPanel)) p.OnApplyTemplate();
                QueryPanel qp = p as QueryPanel;
                if ((qp != null) && (qp.Query != null))
                {
                    qp.Query.Columns.EndUpdate();
                    qp.Query.Root.Refresh();
                    qp.Query.JustSortedColumns.EndUpdate();
                }
            });
        }
    }
}
