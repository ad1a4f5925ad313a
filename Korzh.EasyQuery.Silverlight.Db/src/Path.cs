/*
 * Treats a table list as an ordered route: StartPoint and EndPoint give the first and last tables,
 * return null when the list is empty and return the same table for a one-table path.
 */
namespace Korzh.EasyQuery.Silverlight.Db
{
    public class Path : TableList
    {
        public Table StartPoint
        {
            get
            {
                if (this.Count > 0)
                    return this[0];
                return null; 
            }
        }

        public Table EndPoint
        {
            get
            {
                if (this.Count > 0)
                    return this[this.Count - 1];
                return null;
            }
        }
    }

    public class PathList: System.Collections.ObjectModel.Collection<Path>
    {
       
    }
}
