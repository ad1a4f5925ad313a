/*
 * Mutable paging state whose PageCount follows TotalRecords. Each assignment to TotalRecords
 * recomputes the count from the current PageSize, so PageSize must be set first. SaveToDictionary
 * exports all five values under camelCase keys.
 */
using System.Collections.Generic;
using System.Dynamic;

namespace Korzh.EasyQuery.Services
{
    public class PagingSettings : IPaging
    {
        private long _totalRecords;

        public bool Enabled { get; set; }

        public long PageIndex { get; set; }

        public long PageSize { get; set; }

        public long PageCount { get; set; }

        public long TotalRecords {
            get { return _totalRecords; }
            set {
                _totalRecords = value;
                // An integer ceiling: 45 records at a size of 20 give 44/20+1 = 3. Zero records
                // still give one page, and a PageSize of 0 with records present throws
                // DivideByZeroException.
                PageCount = _totalRecords > 0 ? (_totalRecords - 1) / PageSize + 1 : 1;
            }
        }

        public PagingSettings(long pageSize = 20L)
        {
            Enabled = false;
            PageIndex = 1;
            PageSize = pageSize;
            PageCount = 1;
            TotalRecords = 0;
        }

        public IDictionary<string, object> SaveToDictionary() {
            var result = new Dictionary<string, object> ();
            result["enabled"] = Enabled;
            result["pageIndex"] = PageIndex;
            result["pageCount"] = PageCount;
            result["pageSize"] = PageSize;
            result["totalRecords"] = TotalRecords;
            return result;
        }

    }
}
