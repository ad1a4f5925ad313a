/*
 * Provides a plain ordered collection of join-tree nodes, used for a node's children.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class ResultTableList : Collection<ResultTable>
    { }
}
