using System;
using System.Collections.Generic;
using System.Linq;

namespace Korzh.EasyQuery
{
    /// <summary>
    /// Placeholder for 025's LinqQueryBuilder, with only the members the service provider (028) calls on its context path:
    /// the EF/LINQ issue brings the real class into the core and deletes this file. Until then building a LINQ query throws.
    /// </summary>
    public class LinqQueryBuilder : IQueryBuilder
    {
        public LinqQueryBuilder(Query query, IDictionary<string, object> optionsDict = null)
        {
            throw new NotImplementedException("LinqQueryBuilder comes with the EF/LINQ issue");
        }

        public Type ResultType { get; private set; }

        public object ResultObject { get { return null; } }

        public bool CanBuild { get { return false; } }

        public IQueryable Build(object context)
        {
            throw new NotImplementedException("LinqQueryBuilder comes with the EF/LINQ issue");
        }
    }
}
