/*
 * Builds filter text as one growing string. AddToWhereClause appends raw text such as brackets and
 * link words, AddCondition appends a space followed by the condition, and GetFilterExpr or
 * FilterExpr returns the accumulated text until ClearAll or ClearWhereClause empties it.
 */
using System.Text;

namespace Korzh.EasyQuery.Silverlight.Db {
  public class FilterExpression {

    public FilterExpression(Query query) {
      _whereClause = "";
      if (query == null) {
        throw new Query.Error(query.Texts.Get("errDbResult"));
      }
      // The cast throws InvalidCastException for a Query that is not a DbQuery; Formats and
      // Options both read through this reference.
      this.query = (DbQuery)query;
    }

    private string Replicate(string s, int num) {
      string result = "";
      for (int i = 0; i < num; i++) {
        result += s;
      }
      return result;
    }
    private DbQuery query;
    private string _whereClause;

    protected DbQueryFormats Formats {
      get {
        return query.Formats;
      }
    }
    protected DbQueryOptions Options {
      get {
        return query.Options;
      }
    }

    public void AddToWhereClause(string s) {
      _whereClause = _whereClause + s;
    }
    public void AddCondition(string s) {
      _whereClause = _whereClause + " " + AdjustCondition(s);
    }
    private string AdjustCondition(string s) {
      return s;
    }
    public void ClearAll() {
      ClearWhereClause();
    }
    public void ClearWhereClause() {
      _whereClause = "";
    }
    public virtual string GetFilterExpr() {
      StringBuilder str = new StringBuilder(_whereClause);
      return str.ToString();
    }
    public virtual string FilterExpr {
      get {
        return GetFilterExpr();
      }
    }
  }
}
