using System;

namespace Korzh.EasyQuery.Db
{
	/// <summary>
	/// Obsolete members are kept so existing code still compiles, with only a warning.
	/// </summary>
	public enum FormatType {
		/// <summary>
		/// Access
		/// </summary>
		MsAccess,
		/// <summary>
		/// MS SQL Server
		/// </summary>
		MsSqlServer,
		/// <summary>
		/// Entity Framework->Use EntitySql instead
		/// </summary>
		[Obsolete("Use EntitySql instead")]
		EntityFramework,
		/// <summary>
		/// Entity Sql->Use EntitySqlQueryBuilder instead
		/// </summary>
		[Obsolete("Use EntitySqlQueryBuilder instead")]
		EntitySql,
		/// <summary>
		/// Oracle
		/// </summary>
		Oracle,
		/// <summary>
		/// MySql
		/// </summary>
		MySql
	}
	
	/// <summary>
	/// Names tell which side of a join condition is a field and which an expression.
	/// </summary>
	public enum LinkCondType
	{
		FieldField,
		FieldExpr,
		ExprField,
		ExprExpr,
		CustomExpr
	}
}
