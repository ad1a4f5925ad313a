using System;

namespace Korzh.EasyQuery
{
    // The types of Query's change events; the WPF panels create their handlers by these names.
    public delegate void ConditionsChangedEventHandler(object sender, EventArgs e);

    public delegate void ColumnsChangedEventHandler(object sender, EventArgs e);

    public delegate void SortOrderChangedEventHandler(object sender, EventArgs e);
}
