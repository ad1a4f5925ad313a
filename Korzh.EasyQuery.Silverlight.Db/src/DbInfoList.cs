/*
 * Provides a plain ordered collection of DbInfo items with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbInfoList : Collection<DbInfo>
	{ 
		
    }
}
