/*
 * Holds a list's page and sort state, starting at page 1 with no sort.
 */
namespace Korzh.EasyQuery.Mvc
{
    public class ListViewOptions
    {
        public int PageIndex { get; set;}
        public string SortBy { get; set; }

        public ListViewOptions()
        {
            this.PageIndex = 1;
            this.SortBy = "";
        }
    }
}
