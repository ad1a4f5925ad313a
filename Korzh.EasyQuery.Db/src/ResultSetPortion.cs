/*
 * Paging window for a result set; a zero Limit, the default, means no paging SQL is added.
 */
namespace Korzh.EasyQuery.Db
{
	public class ResultSetPortion
	{
        public long Offset { get; set; }

        public long Limit { get; set; }

		public ResultSetPortion() : this(0, 0) {
		}

		public ResultSetPortion(long offset, long limit) {
			Offset = offset;
			Limit = limit;
		}
	}
}
