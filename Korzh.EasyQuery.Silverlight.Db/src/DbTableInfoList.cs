/*
 * Provides a plain ordered collection of DbTableInfo items with no added behavior.
 */
using System.Collections.ObjectModel;

namespace Korzh.EasyQuery.Silverlight.Db
{
    public class DbTableInfoList : Collection<DbTableInfo>
	{ 
		
    }
}
