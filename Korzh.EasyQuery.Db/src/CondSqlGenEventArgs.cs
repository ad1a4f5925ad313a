/*
 * Carries one generated condition and its SQL text to CondSqlGen handlers; a handler may overwrite
 * SQL, and the builder then uses that text instead.
 */
using System;
namespace Korzh.EasyQuery.Db
{
	/// <summary>
	/// SQL generation event's arguments
	/// </summary>
	public class CondSqlGenEventArgs: EventArgs
	{
		private Condition condition;
		private string sql;

		public Condition Condition {
			get {
				return condition;
			}
		}

		public string SQL {
			get {
				return sql;
			}
			set {
				sql = value;
			}
		}

		public CondSqlGenEventArgs(Condition cond, string sql) {
			this.condition = cond;
			this.sql = sql;
		}
	}
}
