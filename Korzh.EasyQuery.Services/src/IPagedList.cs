using System.Collections.Generic;

namespace Korzh.EasyQuery.Services
{
    /// <summary>
    /// One page of a larger set: the page's items together with its paging figures (PagedList, ToPagedList).
    /// </summary>
    public interface IPagedList<T> : IEnumerable<T>, IPaging
    {
    }
}
