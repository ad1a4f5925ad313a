/*
 * Plain collection of Path objects with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Db
{
    public class PathList : Collection<Path>
    {
    }
}
