/*
 * Adds a LazyJoins switch, off by default, to the inherited query options, shown as an expandable
 * property.
 */
using System.ComponentModel;

namespace Korzh.EasyQuery.Db
{
    [TypeConverter(typeof(ExpandableObjectConverter))]
    public class DbQueryOptions : QueryOptions
    {

        private bool lazyJoins = false;
        

        [DefaultValue(false)]        
        public bool LazyJoins
        {
            get { return lazyJoins; }
            set { lazyJoins = value; }
        }

    }
}
