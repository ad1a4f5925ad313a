/*
 * Cuts one page out of a sequence. The constructor checks the 1-based index and the page size,
 * counts the full sequence, derives the page count, and copies only the requested page into a
 * private list. Enumeration then walks that stored page, never the source.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;

namespace Korzh.EasyQuery.Services
{
    public interface IPaging
    {
        long PageIndex { get; }
        long PageSize { get; }
        long PageCount { get; }
        long TotalRecords { get; }
    }

    public class PagedList<T> : IPagedList<T>, IPaging
    {
        /// <summary>
        /// Filled once by the constructor and holds at most PageSize items.
        /// </summary>
        protected readonly List<T> subset = new List<T>();

        public PagedList(IQueryable<T> superset, long pageIndex, long pageSize)
        {
            if (pageIndex < 1)
            {
                throw new ArgumentOutOfRangeException("pageIndex", pageIndex, "PageIndex cannot be below 1.");
            }

            if (pageSize < 1)
            {
                throw new ArgumentOutOfRangeException("pageSize", pageSize, "PageSize cannot be below 1.");
            }

            PageIndex = pageIndex;
            PageSize = pageSize;
            TotalRecords = superset != null ? superset.Count() : 0;

            // For 45 records and a page size of 20, 45/20.0 = 2.25 rounds up to 3. No records
            // gives 0 pages.
            PageCount = (long)Math.Ceiling(TotalRecords / (double)PageSize);

            if (superset != null && TotalRecords > 0) {
                // Page 3 with a size of 20 skips 40 items and takes 20, which yields the last 5 of
                // 45 records. An index past the last page yields an empty page.
                this.subset.AddRange(superset.Skip((int)((pageIndex-1)*pageSize)).Take((int)pageSize).ToList());
            }
        }

        public PagedList(IEnumerable<T> superset, long pageIndex, long pageSize) : this(superset.AsQueryable(), pageIndex, pageSize) { }

        public long PageIndex { get; protected set; }

        public long PageSize { get; protected set; }

        public long PageCount { get; protected set; }

        public long TotalRecords { get; protected set; }

        public IEnumerator<T> GetEnumerator()
        {
            return this.subset.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
