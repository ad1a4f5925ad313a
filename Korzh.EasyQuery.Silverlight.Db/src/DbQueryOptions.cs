/*
 * Query options extended with a LazyJoins switch that defaults to false.
 */
using System.Xml.Serialization;
using System.ComponentModel;

namespace Korzh.EasyQuery.Silverlight.Db {
    public class DbQueryOptions : QueryOptions {
        [DefaultValue(false)]
        public bool LazyJoins { get; set; }
    }
}
