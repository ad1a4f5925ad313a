/*
 * Gives a set of query formats a name and keeps such dialects in a list searched by name; ToString
 * returns that name.
 */
namespace Korzh.EasyQuery.Db {

  public class SqlDialect : DbQueryFormats {

    private string name;
    public string Name {
      get { return name; }
      set { name = value; }
    }

    public override string ToString() {
      return name;
    }
  }

  public class SqlDialectList : System.Collections.ObjectModel.Collection<SqlDialect> {

    /// <summary>
    /// First exact-case match, or null.
    /// </summary>
    public SqlDialect FindByName(string name) {
      foreach (SqlDialect dialect in this) {
        if (dialect.Name == name) {
          return dialect;
        }
      }
      return null;
    }
  }

}
