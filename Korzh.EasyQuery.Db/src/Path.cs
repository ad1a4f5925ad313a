/*
 * Ordered table list whose first and last entries are the path's ends; both ends are null when the
 * list is empty.
 */
namespace Korzh.EasyQuery.Db
{
    public class Path : TableList
    {
        public Table StartPoint
        {
            get
            {
                if (Count > 0) return this[0];
                return null;
            }
        }

        public Table EndPoint
        {
            get
            {
                if (Count > 0) return this[Count - 1];
                return null;
            }
        }
    }

}
