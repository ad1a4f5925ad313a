/*
 * Builds DbQuery objects on the model loaded from shop.xml and checks them three ways. They are
 * saved and reloaded as XML, dictionary and JSON; turned into SQL, Entity SQL or DataView filter
 * text; and, for SQL, run on a SQLite file. Each test instance loads its own model and creates its
 * own file with Customers, Orders and an unlinked Notes table, so a test may alter either freely.
 * AddColumn, AddCondition and AddPredicate wrap the model lookups, and Rows runs SQL with optional
 * parameters. FullQuery combines every kind of column and condition for the round-trip and
 * sub-query tests.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Xunit;
using Path = System.IO.Path;

namespace BackEnd.Tests.Query
{
    /// <summary>
    /// Queries on the model of data/query/shop.xml, run on a SQLite file with the same tables.
    /// </summary>
    public class QueryTests : IDisposable
    {
        /// <summary>
        /// A fresh model for each test instance; tests that add operators, editors, table
        /// references or link conditions change only their own copy.
        /// </summary>
        private readonly DbModel model = new DbModel();
        /// <summary>
        /// A unique file in the temp folder for each test instance, created when the constructor
        /// opens the connection.
        /// </summary>
        private readonly string dbFile = Path.Combine(Path.GetTempPath(), "eq-query-" + Guid.NewGuid().ToString("N") + ".db");
        private readonly SQLiteConnection connection;

        public QueryTests()
        {
            // Read from the data folder next to the test assembly, so shop.xml must be copied to
            // the output.
            model.LoadFromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "query", "shop.xml"));
            connection = new SQLiteConnection("Data Source=" + dbFile);
            connection.Open();
            // Order amounts per customer are 1: 100 and 250, 2: 80, 3: 40 and 4: 300, and
            // customers 1 and 3 share a city; the expected rows in the tests follow from these
            // values. Notes has no column tying it to the other tables.
            Exec("CREATE TABLE Customers (Id INTEGER, Name TEXT, City TEXT);" +
                 "CREATE TABLE Orders (Id INTEGER, CustomerId INTEGER, Amount REAL, OrderDate TEXT);" +
                 "CREATE TABLE Notes (Id INTEGER, Text TEXT);" +
                 "INSERT INTO Customers VALUES (1, 'Alice', 'Berlin'), (2, 'Bob', 'Paris'), (3, 'Anna', 'Berlin'), (4, 'Carl', 'Rome');" +
                 "INSERT INTO Orders VALUES (1, 1, 100, '2024-01-10'), (2, 1, 250, '2024-03-05'), (3, 2, 80, '2024-02-01')," +
                 " (4, 3, 40, '2024-04-01'), (5, 4, 300, '2024-05-01');" +
                 "INSERT INTO Notes VALUES (1, 'call back');");
        }

        public void Dispose()
        {
            connection.Dispose();
            // Clearing the pools releases any handle still open on the file, so File.Delete can
            // remove it.
            SQLiteConnection.ClearAllPools();
            File.Delete(dbFile);
        }

        private void Exec(string sql)
        {
            using (var cmd = new SQLiteCommand(sql, connection))
                cmd.ExecuteNonQuery();
        }

        /// <summary>Runs the SQL and gives each row as its values joined by "|".</summary>
        private List<string> Rows(string sql, QueryParamList queryParams = null)
        {
            var rows = new List<string>();
            using (var cmd = new SQLiteCommand(sql, connection)) {
                // Each QueryParam is bound as "@" plus its ID, matching the @p1 and @p2 names that
                // BuildParamSQL writes; a null list binds nothing.
                foreach (QueryParam p in queryParams ?? new QueryParamList())
                    cmd.Parameters.AddWithValue("@" + p.ID, p.ValueAsObject);
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => Convert.ToString(reader.GetValue(i)))));
            }
            return rows;
        }

        private DbQuery NewQuery()
        {
            return new DbQuery { Model = model };
        }

        private EntityAttr Attr(string id)
        {
            // IDs take the "Table.Field" form of the shop.xml model.
            return model.EntityRoot.FindAttribute(EntityAttrProp.ID, id);
        }

        private DbColumn AddColumn(DbQuery query, string attrId, string caption, SortDirection sorting = SortDirection.None, string aggr = null)
        {
            var column = (DbColumn)query.CreateColumn();
            EqExpression expr = query.CreateEntityAttrExpr(model, Attr(attrId));
            // With an aggr such as "SUM", the attribute expression is wrapped in that aggregate
            // function; otherwise the plain attribute is the column's expression.
            column.Expr = aggr == null ? expr : query.CreateAggrFuncExpr(model, aggr, expr);
            column.Caption = caption;
            query.Columns.Add(column);
            // Sorting is set only after the column is in the query; ColumnSortingIsAColumnChange
            // shows that the query then raises ColumnsChanged and SortOrderChanged.
            column.Sorting = sorting;
            return column;
        }

        private SimpleCondition AddCondition(DbQuery query, Predicate predicate, string attrId, string operatorId, params string[] values)
        {
            SimpleCondition cond = query.CreateSimpleCondition();
            cond.BaseExpr = query.CreateEntityAttrExpr(model, Attr(attrId));
            cond.Operator = model.Operators.FindByID(operatorId);
            // values[0] goes to Expressions[1] and so on, so a two-value operator such as Between
            // fills slots 1 and 2. With no values nothing is assigned, and slot 1 can be replaced
            // directly, as FullQuery does.
            for (int i = 0; i < values.Length; i++)
                cond.Expressions[i + 1].Value = values[i];
            predicate.Conditions.Add(cond);
            return cond;
        }

        private Predicate AddPredicate(DbQuery query, Predicate parent, Condition.LinkType linking)
        {
            Predicate predicate = query.CreatePredicate();
            predicate.Linking = linking;
            // The new predicate becomes one condition of parent; its Linking decides how its own
            // conditions combine and whether the group's result is negated.
            parent.Conditions.Add(predicate);
            return predicate;
        }

        /// <summary>Columns (plain and aggregate, captions, sorting) and conditions of every kind the file keeps.</summary>
        private DbQuery FullQuery()
        {
            DbQuery query = NewQuery();
            // QueryName is set so that the name goes through save and load with the rest.
            query.QueryName = "Big customers";
            AddColumn(query, "Customers.Name", "Customer");
            AddColumn(query, "Orders.Amount", "Sum of orders", SortDirection.Ascending, "SUM");
            // Column 0 gets its sorting after column 1, and QueryFileRoundTrip expects
            // SortedColumns as "Sum of orders" then "Customer". Sort order therefore follows the
            // order in which Sorting was set, not column position.
            query.Columns[0].Sorting = SortDirection.Descending;
            AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin");
            // IsParameterized on the InList condition is part of the saved state that the round
            // trips compare.
            AddCondition(query, query.Root, "Customers.Name", "InList", "Alice;Anna").IsParameterized = true;
            // Root ends up with the two simple conditions at 0 and 1, one group per link type at 2
            // to 5 (OrNot last), and the sub-query condition at 6; QueryFileRoundTrip reads
            // indexes 5 and 6.
            foreach (Condition.LinkType linking in new[] { Condition.LinkType.And, Condition.LinkType.Or, Condition.LinkType.AndNot, Condition.LinkType.OrNot }) {
                Predicate group = AddPredicate(query, query.Root, linking);
                AddCondition(query, group, "Orders.Amount", "GreaterThan", "50");
                AddCondition(query, group, "Customers.Name", "StartsWith", "A");
            }
            // The sub-query picks the ids of customers with an order over 200, and is passed to
            // InSubQuery as its saved XML text.
            DbQuery subQuery = (DbQuery)query.CreateSubQuery();
            AddColumn(subQuery, "Orders.CustomerId", "Customer");
            AddCondition(subQuery, subQuery.Root, "Orders.Amount", "GreaterThan", "200");
            // Correlated: the outer query's customer.
            AddCondition(subQuery, subQuery.Root, "Orders.CustomerId", "Equal").Expressions[1] = subQuery.CreateParentEntityAttrExpr(model, Attr("Customers.Id"));
            AddCondition(query, query.Root, "Customers.Id", "InSubQuery", subQuery.SaveToString());
            return query;
        }

        [Fact]
        public void QueryFileRoundTrip()
        {
            DbQuery query = FullQuery();
            // The MySql format and PrefixUnicodeConsts false both differ from the defaults, so the
            // file must store them for the checks below to pass.
            query.Formats.FormatType = FormatType.MySql;
            query.Formats.PrefixUnicodeConsts = false;
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xml");
            try {
                query.SaveToFile(file);
                DbQuery loaded = NewQuery();
                loaded.LoadFromFile(file);
                Assert.Equal(query.SaveToString(), loaded.SaveToString());
                // MySQL quotes identifiers with a backtick on each side.
                Assert.Equal("``", "" + loaded.Formats.IdentQuote1 + loaded.Formats.IdentQuote2);
                Assert.False(loaded.Formats.PrefixUnicodeConsts);
                // Formats compare by value: they are equal after loading and unequal once one
                // quote character differs.
                Assert.Equal(query.Formats, loaded.Formats);
                loaded.Formats.IdentQuote1 = '[';
                Assert.NotEqual(query.Formats, loaded.Formats);
                Assert.Equal(new[] { "Sum of orders", "Customer" }, loaded.SortedColumns.Select(c => c.Caption));
                Assert.Equal("SUM", ((DbAggrFuncExpr)loaded.Columns[1].Expr).Function.ID);
                // Index 5 is the last of the four groups that FullQuery added, the OrNot one.
                Assert.Equal(Condition.LinkType.OrNot, ((Predicate)loaded.Root.Conditions[5]).Linking);
                Assert.IsType<SubQueryExpr>(((SimpleCondition)loaded.Root.Conditions[6]).Expressions[1]);

                DbQuery fromString = NewQuery();
                // Loading from the string must give the same text as loading from the file.
                fromString.LoadFromString(query.SaveToString());
                Assert.Equal(query.SaveToString(), fromString.SaveToString());
            }
            finally {
                File.Delete(file);
            }
        }

        [Fact]
        public void QueryDictionaryRoundTrip()
        {
            DbQuery query = FullQuery();
            DbQuery loaded = NewQuery();
            loaded.LoadFromDictionary(query.SaveToDictionary());
            Assert.Equal(query.SaveToString(), loaded.SaveToString());

            // What JavaScriptSerializer gives for the same JSON: Dictionary<string, object>, ArrayList, int, bool.
            var serializer = new JavaScriptSerializer();
            // The dictionary is serialized to JSON and read back, so LoadFromDictionary must
            // accept the serializer's own collection and number types.
            var fromJson = serializer.Deserialize<IDictionary<string, object>>(serializer.Serialize(query.SaveToDictionary()));
            DbQuery loadedJson = NewQuery();
            loadedJson.LoadFromDictionary(fromJson);
            Assert.Equal(query.SaveToString(), loadedJson.SaveToString());
            // Data types by their first names, in the dictionary and the file alike.
            Assert.Contains("\"dtype\":\"String\"", serializer.Serialize(query.SaveToDictionary()));
            Assert.Contains("dtype=\"String\"", query.SaveToString());
        }

        [Fact]
        public void ResultColumnsListAnAttributeOfTwoUsedTablesOnce()
        {
            // Orders.Amount is also attached to the Customers table; with conditions on both
            // tables, the attribute must still appear only once among ResultColumns.
            var amount = (DbEntityAttr)Attr("Orders.Amount");
            amount.Tables.Add(model.Tables.FindByAlias("Customers"));
            DbQuery query = NewQuery();
            AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin");
            AddCondition(query, query.Root, "Orders.Amount", "GreaterThan", "50");
            Assert.Single(query.ResultColumns.Where(c => ((EntityAttrExpr)c.Expr).Attribute == amount));
        }

        [Fact]
        public void SqlSelectsJoinedRowsWithLiteralValues()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name");
            AddColumn(query, "Orders.Amount", "Amount", SortDirection.Descending);
            // Customers 1 and 3 are in Berlin; their orders of 250, 100 and 40, sorted by amount
            // descending, give the three expected rows.
            AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin");
            var builder = new SqlQueryBuilder(query);
            Assert.True(builder.BuildSQL());
            // MsSQL syntax lists the tables and puts the link's condition into WHERE.
            Assert.Contains("Customers.Id  = Orders.CustomerId", builder.Result.SQL);
            Assert.Equal(new[] { "Alice|250", "Alice|100", "Anna|40" }, Rows(builder.Result.SQL));

            query.Formats.SqlSyntax = SqlSyntax.SQL2;
            // The same builder builds again after the syntax change, and the new text must return
            // the same rows.
            builder.BuildSQL();
            string sql = builder.Result.SQL;
            Assert.Contains("INNER JOIN Orders AS Orders ON ( Customers.Id  = Orders.CustomerId  )", sql);
            Assert.Contains("Customers.City = 'Berlin'", sql);
            Assert.Equal(new[] { "Alice|250", "Alice|100", "Anna|40" }, Rows(sql));
        }

        [Fact]
        public void ParamSqlPassesValuesAsParameters()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            AddColumn(query, "Orders.Amount", "Amount", SortDirection.Ascending);
            // Amount > 90 drops the 80 and the 40; the name list, split on the comma, then keeps
            // customers 1 and 4, giving 100, 250 and 300 sorted by name and amount.
            AddCondition(query, query.Root, "Orders.Amount", "GreaterThan", "90");
            AddCondition(query, query.Root, "Customers.Name", "InList", "Alice,Carl");
            // Oracle's ':' prefix does not stay once the format is SQL Server again.
            query.Formats.FormatType = FormatType.Oracle;
            query.Formats.FormatType = FormatType.MsSqlServer;
            var builder = new SqlQueryBuilder(query);
            builder.BuildParamSQL();
            string sql = builder.Result.SQL;
            Assert.Contains("Orders.Amount > @p1", sql);
            Assert.Contains("IN (@p2,@p3)", sql);
            // Parameters are numbered in the order their values appear in the SQL: @p1 for the
            // comparison, then @p2 and @p3 for the list items.
            Assert.Equal(new[] { "90", "Alice", "Carl" }, query.Params.Select(p => p.Value));
            Assert.Equal(new[] { "Alice|100", "Alice|250", "Carl|300" }, Rows(sql, query.Params));

            // A plain build afterwards writes literals and drops the generated parameters.
            builder.BuildSQL();
            Assert.Contains("Orders.Amount > 90", builder.Result.SQL);
            Assert.Empty(query.Params);
        }

        [Fact]
        public void AggregatesGiveGroupByAndHaving()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            AddColumn(query, "Orders.Amount", "Total", SortDirection.None, "SUM");
            // Orders.Total is a model attribute, not a column of the SQLite table; the expected
            // HAVING text shows it written as SUM(Orders.Amount). The sums 350, 80, 40 and 300
            // leave customers 1 and 4 above 150.
            AddCondition(query, query.Root, "Orders.Total", "GreaterThan", "150");
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            // The plain column makes up the whole GROUP BY list, because the other column is an
            // aggregate.
            Assert.Equal("Customers.Name", builder.Result.GroupClause);
            Assert.Contains("SUM(Orders.Amount) > 150", builder.Result.HavingClause);
            Assert.Equal(new[] { "Alice|350", "Carl|300" }, Rows(builder.Result.SQL));
        }

        [Fact]
        public void DistinctAndOrderBy()
        {
            DbQuery query = NewQuery();
            query.Options.SelectDistinct = true;
            AddColumn(query, "Customers.City", "City", SortDirection.Descending);
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            Assert.StartsWith("SELECT DISTINCT ", builder.Result.SQL);
            // DISTINCT folds the two Berlin customers into one row, leaving three cities in
            // descending order.
            Assert.Equal(new[] { "Rome", "Paris", "Berlin" }, Rows(builder.Result.SQL));
        }

        [Fact]
        public void NestedPredicatesFollowTheirLinking()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            // With Root linked by Or, a customer is kept when either group holds.
            query.Root.Linking = Condition.LinkType.Or;
            Predicate none = AddPredicate(query, query.Root, Condition.LinkType.OrNot);
            AddCondition(query, none, "Customers.City", "Equal", "Berlin");
            AddCondition(query, none, "Customers.City", "Equal", "Rome");
            Predicate notAll = AddPredicate(query, query.Root, Condition.LinkType.AndNot);
            AddCondition(query, notAll, "Customers.Name", "StartsWith", "A");
            AddCondition(query, notAll, "Customers.Name", "NotEqual", "Alice");
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            Assert.Contains("NOT (", builder.Result.WhereClause);
            // Not in Berlin or Rome (Bob), or not (starts with A and is not Alice) (all but Anna).
            Assert.Equal(new[] { "Alice", "Bob", "Carl" }, Rows(builder.Result.SQL));
        }

        [Fact]
        public void SubQueryConditionUsesNextLevelAliases()
        {
            DbQuery query = FullQuery();
            // Removing from the front until one condition remains leaves only the InSubQuery
            // condition, and removing column 1 drops the SUM column.
            query.Root.Conditions.RemoveAt(0);
            while (query.Root.Conditions.Count > 1)
                query.Root.Conditions.RemoveAt(0);
            query.Columns.RemoveAt(1);
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            // Tables inside the sub-query get the SQ1 suffix, so they stay apart from the outer
            // query's aliases.
            Assert.Contains("IN (SELECT OrdersSQ1.CustomerId", builder.Result.SQL);
            // The outer query's attribute keeps the outer alias and adds no table to the sub-query.
            Assert.Contains("OrdersSQ1.CustomerId = Customers.Id", builder.Result.SQL);
            Assert.DoesNotContain("CustomersSQ1", builder.Result.SQL);
            // Customers 1 (250) and 4 (300) have an order over 200; sorted by name descending,
            // customer 4 comes first.
            Assert.Equal(new[] { "Carl", "Alice" }, Rows(builder.Result.SQL));
        }

        [Fact]
        public void OtherDialectTextWithPaging()
        {
            DbQuery query = NewQuery();
            query.Formats.FormatType = FormatType.MySql;
            // With SupportPaging on, the Portion set below adds LIMIT and OFFSET after ORDER BY.
            query.Formats.SupportPaging = true;
            AddColumn(query, "Customers.Name", "Customer Name", SortDirection.Ascending);
            // Only orders 2, 4 and 5 fall after the given date, so customers 1, 3 and 4 remain;
            // sorted by name, offset 1 skips the first and limit 2 returns the other two.
            AddCondition(query, query.Root, "Orders.OrderDate", "GreaterThan", "2024-02-01");
            AddCondition(query, query.Root, "Orders.OrderDate", "NotEqual", "${Today}");
            var builder = new SqlQueryBuilder(query);
            builder.Result.Portion.Offset = 1;
            builder.Result.Portion.Limit = 2;
            builder.BuildSQL();
            string sql = builder.Result.SQL;
            Assert.Contains("Orders.OrderDate > '2024-02-01'", sql);
            // A special date is written as the date it stands for.
            Assert.Contains("Orders.OrderDate <> '" + DateTime.Today.ToString("yyyy-MM-dd") + "'", sql);
            Assert.Contains("Customers.Name AS \"Customer Name\"", sql);
            Assert.Contains("ORDER BY  Customers.Name LIMIT 2 OFFSET 1", sql);
            Assert.Equal(new[] { "Anna", "Carl" }, Rows(sql));

            // Two columns with one caption longer than MaxIdentLen keep different aliases.
            query.Formats.MaxIdentLen = 10;
            AddColumn(query, "Customers.City", "Customer City");
            AddColumn(query, "Orders.Amount", "Customer City");
            builder.BuildSQL();
            Assert.Contains("Customers.City AS \"Customer C\", Orders.Amount AS \"Customer 2\"", builder.Result.SQL);
        }

        [Fact]
        public void CondSqlGenReplacesOneCondition()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            SimpleCondition city = AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin");
            AddCondition(query, query.Root, "Customers.Name", "StartsWith", "A");
            // The handler on the query swaps only the city condition's text; the StartsWith
            // condition keeps its generated SQL.
            query.CondSqlGen += (sender, e) => {
                if (e.Condition == city)
                    e.SQL = "Customers.City <> 'Berlin'";
            };
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            Assert.Contains("Customers.City <> 'Berlin'", builder.Result.SQL);
            Assert.DoesNotContain("= 'Berlin'", builder.Result.SQL);
            // The customers whose names start with A, 1 and 3, are both in Berlin, so the swapped
            // condition leaves no rows.
            Assert.Empty(Rows(builder.Result.SQL));
        }

        [Fact]
        public void EmptyQueryCannotBeBuilt()
        {
            DbQuery query = NewQuery();
            var builder = new SqlQueryBuilder(query);
            // With no columns and no conditions there is nothing to build, and BuildSQL throws a
            // Query.Error with the model's MsgNotInfoToBuild text.
            Assert.False(builder.CanBuild);
            var error = Assert.Throws<Korzh.EasyQuery.Query.Error>(() => builder.BuildSQL());
            Assert.Equal(model.Texts.Get("MsgNotInfoToBuild"), error.Message);

            // A disabled condition is not enough to build on; once enabled it is, even without any
            // columns.
            AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin").Enabled = false;
            Assert.False(builder.CanBuild);
            query.Root.Conditions[0].Enabled = true;
            Assert.True(builder.CanBuild);
        }

        [Fact]
        public void UnlinkedTablesGivePathError()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name");
            AddColumn(query, "Notes.Text", "Note");
            // Notes has no link to Customers, so no path is found; the message is the model's
            // errPathBetweenTables text filled with both tables' full names.
            var error = Assert.Throws<DataModel.Error>(() => new SqlQueryBuilder(query).BuildSQL());
            Assert.Equal(string.Format(model.Texts.Get("errPathBetweenTables"), model.Tables.FindByAlias("Customers").FullName, model.Tables.FindByAlias("Notes").FullName), error.Message);

            // UseCrossJoin with SQL2 syntax joins Notes by CROSS JOIN instead of failing: 4
            // customers times 1 note gives 4 rows.
            query.NoPathResolution = NoPathResolution.UseCrossJoin;
            query.Formats.SqlSyntax = SqlSyntax.SQL2;
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            Assert.Contains("CROSS JOIN Notes AS Notes", builder.Result.SQL);
            Assert.Equal(4, Rows(builder.Result.SQL).Count);
        }

        [Fact]
        public void LazyCrossJoinAndCustomLinkConditions()
        {
            // Two custom conditions joined by OR before the field condition of the link.
            TableLink link = model.Links.FindByTables(model.Tables.FindByAlias("Customers"), model.Tables.FindByAlias("Orders"));
            // Combined with the field condition after them, a joined order counts only when its
            // amount is over 200 or under 50. The 250 of customer 1, the 40 of customer 3 and the
            // 300 of customer 4 pass; the 100 and the 80 drop out, and customer 2 with them.
            link.Conditions.Insert(0, new TableLink.Condition(link) { CondType = LinkCondType.CustomExpr, CustomExpr = "Orders.Amount > 200" });
            link.Conditions.Insert(1, new TableLink.Condition(link) { CondType = LinkCondType.CustomExpr, CustomExpr = "Orders.Amount < 50", BoolOp = "OR" });
            DbQuery query = NewQuery();
            query.NoPathResolution = NoPathResolution.UseCrossJoin;
            query.Formats.SqlSyntax = SqlSyntax.SQL2;
            query.Options.LazyJoins = true;
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            AddColumn(query, "Orders.Amount", "Amount");
            // Notes is not linked, so with UseCrossJoin it is cross-joined and adds its one note
            // to every row.
            AddColumn(query, "Notes.Text", "Note");
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            Assert.Equal(new[] { "Alice|250|call back", "Anna|40|call back", "Carl|300|call back" }, Rows(builder.Result.SQL));
        }

        [Fact]
        public void BuilderEventsAndEmptyGroups()
        {
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            SimpleCondition city = AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin");
            AddPredicate(query, query.Root, Condition.LinkType.Or);
            // Adds an empty Or group and an And group whose only condition is disabled; the single
            // expected row shows that neither constrains the result.
            AddCondition(query, AddPredicate(query, query.Root, Condition.LinkType.And), "Customers.Id", "Equal", "1").Enabled = false;
            AddCondition(query, query.Root, "Customers.Name", "NotEqual", "Alice");
            // Replaces Berlin with Rome in the city condition's generated text. The handler is
            // attached to this builder and, through FilterNames, to the filter builder. Rome has
            // only customer 4, who also passes NotEqual, so both outputs give that one name.
            CondSqlGenEventHandler toRome = (sender, e) => { if (e.Condition == city) e.SQL = e.SQL.Replace("Berlin", "Rome"); };
            var builder = new SqlQueryBuilder(query);
            builder.CondSqlGen += toRome;
            builder.BuildSQL();
            Assert.Equal(new[] { "Carl" }, Rows(builder.Result.SQL));
            Assert.Equal(new[] { "Carl" }, FilterNames(query, toRome));
        }

        [Fact]
        public void FilterExpressionSelectsDataViewRows()
        {
            DbQuery query = NewQuery();
            // The query is set to the MsAccess format before its filter text is built.
            query.Formats.FormatType = FormatType.MsAccess;
            Predicate any = AddPredicate(query, query.Root, Condition.LinkType.Or);
            AddCondition(query, any, "Customers.City", "Equal", "Paris");
            AddCondition(query, any, "Customers.Name", "StartsWith", "A");
            AddCondition(query, query.Root, "Customers.Id", "NotEqual", "3");
            // Paris or a name starting with A matches ids 1, 2 and 3; Id <> 3 then leaves 1 and 2.
            Assert.Equal(new[] { "Alice", "Bob" }, FilterNames(query));
        }

        /// <summary>The names of the customers (with two more than the SQLite file) that the query's DataView filter selects.</summary>
        private IEnumerable<string> FilterNames(DbQuery query, CondSqlGenEventHandler condSqlGen = null)
        {
            var builder = new FilterExpressionBuilder(query);
            // A null handler may be added, in which case the event has no subscriber.
            builder.CondSqlGen += condSqlGen;
            Assert.True(builder.BuildFilter());
            var table = new DataTable();
            table.Columns.Add("Id", typeof(int));
            table.Columns.Add("Name", typeof(string));
            table.Columns.Add("City", typeof(string));
            // Ids 5 and 6 carry _ and % in their names, so the filters can show whether wildcards
            // in values are matched literally.
            foreach (var row in new object[][] { new object[] { 1, "Alice", "Berlin" }, new object[] { 2, "Bob", "Paris" }, new object[] { 3, "Anna", "Berlin" }, new object[] { 4, "Carl", "Rome" },
                                                 new object[] { 5, "Dan_", "Oslo" }, new object[] { 6, "Eve%", "Oslo" } })
                table.Rows.Add(row);
            // Sorting by Id fixes the order of the names, which the tests compare as sequences.
            var view = new DataView(table) { RowFilter = builder.Result.FilterExpr, Sort = "Id" };
            return view.Cast<DataRowView>().Select(r => (string)r["Name"]).ToList();
        }

        [Fact]
        public void LikeValuesMatchTheirOwnWildcardsLiterally()
        {
            // The same two wildcard names are added to the SQLite table for the SQL checks.
            Exec("INSERT INTO Customers VALUES (5, 'Dan_', 'Oslo'), (6, 'Eve%', 'Oslo');");
            model.AddDefaultOperators();
            DbQuery query = NewQuery();
            AddColumn(query, "Customers.Name", "Name", SortDirection.Ascending);
            SimpleCondition cond = AddCondition(query, query.Root, "Customers.Name", "Contains", "_");
            var builder = new SqlQueryBuilder(query);
            builder.BuildSQL();
            // The underscore is prefixed with '!' and ESCAPE '!' is added, so it matches only a
            // literal underscore and only id 5 passes.
            Assert.Contains("Customers.Name LIKE '%!_%' ESCAPE '!'", builder.Result.SQL);
            Assert.Equal(new[] { "Dan_" }, Rows(builder.Result.SQL));
            cond.Expressions[1].Value = "%";
            // The test expects only the row with % to match when the value goes as a parameter, so
            // the escaping reaches the parameter value too.
            builder.BuildParamSQL();
            Assert.Equal(new[] { "Eve%" }, Rows(builder.Result.SQL, query.Params));
            // A DataView filter brackets the wildcard instead.
            Assert.Equal(new[] { "Eve%" }, FilterNames(query));
        }

        [Fact]
        public void BetweenWorksInDataViewFilter()
        {
            model.AddDefaultOperators();
            DbQuery query = NewQuery();
            // Between 2 and 3 includes both ends, giving ids 2 and 3 in Id order; NotBetween then
            // leaves ids 1, 4, 5 and 6.
            AddCondition(query, query.Root, "Customers.Id", "Between", "2", "3");
            Assert.Equal(new[] { "Bob", "Anna" }, FilterNames(query));
            ((SimpleCondition)query.Root.Conditions[0]).Operator = model.Operators.FindByID("NotBetween");
            Assert.Equal(new[] { "Alice", "Carl", "Dan_", "Eve%" }, FilterNames(query));
        }
        [Fact]
        public void LoadingChecksTheNamesInTheFile()
        {
            DbQuery query = NewQuery();
            AddCondition(query, query.Root, "Customers.City", "Equal", "Berlin");
            string xml = query.SaveToString();
            // An unknown operator ID does not stop loading; the condition gets NullOperator
            // instead. An unknown expression type or attribute ID throws a Query.Error with the
            // messages checked below.
            query.LoadFromString(xml.Replace("\"Equal\"", "\"NoSuchOperator\""));
            Assert.Equal("NullOperator", ((SimpleCondition)query.Root.Conditions[0]).Operator.ID);
            Assert.Equal("Unknown expression type: NOPE",
                Assert.Throws<Korzh.EasyQuery.Query.Error>(() => query.LoadFromString(xml.Replace("\"ENTATTR\"", "\"NOPE\""))).Message);
            Assert.Equal("Can't find attribute: Customers.Nope",
                Assert.Throws<Korzh.EasyQuery.Query.Error>(() => query.LoadFromString(xml.Replace("Customers.City", "Customers.Nope"))).Message);
        }

        /// <summary>The calls of the WPF QueryPanel and its condition rows: a new condition gets its attribute only, then the
        /// attribute is switched through BaseExpr.Value and a value is replaced through Expressions[index].</summary>
        [Fact]
        public void ConditionFollowsThePanelsCalls()
        {
            DbQuery query = NewQuery();
            var changed = new List<object>();
            query.ConditionsChanged += (sender, e) => changed.Add(sender);
            SimpleCondition cond = query.CreateSimpleCondition();
            cond.BaseExpr = query.CreateEntityAttrExpr(model, Attr("Customers.Name"));
            query.Root.Conditions.Add(cond);
            // The attribute's first operator, with its value.
            Assert.Equal("Equal", cond.Operator.ID);
            Assert.Equal(DataType.String, cond.Expressions[1].DataType);

            cond.Operator = model.Operators.FindByID("StartsWith");
            cond.Expressions[1].Value = "A";
            changed.Clear();
            // Switching the attribute by its ID through BaseExpr.Value raises ConditionsChanged
            // once, with the condition as sender, and retypes and clears the value slot for the
            // Float attribute.
            cond.BaseExpr.Value = "Orders.Amount";
            Assert.Equal(new object[] { cond }, changed);
            Assert.Equal(DataType.Float, cond.Expressions[1].DataType);
            Assert.Equal("", cond.Expressions[1].Value);

            changed.Clear();
            // Replacing a value slot by index also raises ConditionsChanged once for the
            // condition.
            cond.Expressions[1] = query.CreateEntityAttrExpr(model, cond.BaseAttr);
            Assert.Equal(new object[] { cond }, changed);

            // A plain query without a parent has an empty parent entity, as DbQuery has.
            Assert.True(new Korzh.EasyQuery.Query(null) { Model = model }.GetParentQueryRootEntity().IsEmpty);
        }

        [Fact]
        public void CustomListEditorGivesTheControlsAListElement()
        {
            EntityAttr city = Attr("Customers.City");
            // The editor is also registered in model.Editors, so the model's XML lists it as a
            // CUSTOMLIST element.
            city.DefaultEditor = new CustomListValueEditor("Cities", "MENU") { ID = "CityList" };
            model.Editors.Add(city.DefaultEditor);
            var definition = new System.Xml.XmlDocument();
            // Asks for the editor of Equal's first value and parses its XML definition.
            definition.LoadXml(city.GetValueEditor(model.Operators.FindByID("Equal"), 1).XmlDefinition);
            // The element the WPF controls' XElement.Create makes a list of, which asks for the list by its name.
            Assert.Equal("List", definition.DocumentElement.LocalName);
            Assert.Equal("Cities", definition.DocumentElement.GetAttribute("listName"));
            Assert.Contains("<CUSTOMLIST id=\"CityList\" listName=\"Cities\"", model.SaveToString());
        }

        [Fact]
        public void ColumnSortingIsAColumnChange()
        {
            DbQuery query = NewQuery();
            DbColumn column = AddColumn(query, "Customers.Name", "Name");
            var columnsChanged = new List<object>();
            var sortOrderChanged = new List<object>();
            query.ColumnsChanged += (sender, e) => columnsChanged.Add(sender);
            query.SortOrderChanged += (sender, e) => sortOrderChanged.Add(sender);
            // Changing only the sorting of a column raises both events, with the column as sender.
            column.Sorting = SortDirection.Descending;
            Assert.Contains(column, columnsChanged);
            Assert.Contains(column, sortOrderChanged);
        }

        [Fact]
        public void EntitySqlFromEdmxModel()
        {
            var edmx = new DbModel();
            // A separate model loaded from an EDMX file; attributes are found by entity name and
            // caption rather than by ID.
            edmx.LoadFromEdmx(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "core", "shop.edmx"));
            Func<string, string, EntityAttr> attr = (entity, caption) => edmx.EntityRoot.FindSubEntity(entity).FindAttribute(EntityAttrProp.Caption, caption);
            var query = new DbQuery { Model = edmx };
            var column = (DbColumn)query.CreateColumn();
            column.Expr = query.CreateEntityAttrExpr(edmx, attr("Customer", "Name"));
            column.Caption = "Name";
            query.Columns.Add(column);
            column.Sorting = SortDirection.Ascending;
            SimpleCondition cond = query.CreateSimpleCondition();
            cond.BaseExpr = query.CreateEntityAttrExpr(edmx, attr("Order", "Id"));
            cond.Operator = edmx.Operators.FindByID("InList");
            // The list is separated by ';' here, while ParamSqlPassesValuesAsParameters uses ',';
            // both give two items.
            cond.Expressions[1].Value = "1;2";
            query.Root.Conditions.Add(cond);

            var builder = new EntitySqlQueryBuilder(query);
            Assert.True(builder.BuildSQL());
            string sql = builder.Result.SQL;
            // Properties by their conceptual names (Name is the CompanyName column).
            Assert.StartsWith("SELECT Customer.Name AS [Name]", sql);
            Assert.Contains("ORDER BY  Customer.Name", sql);
            Assert.Contains("FROM (ShopEntities.Customers AS Customer", sql);
            Assert.Contains("INNER JOIN ShopEntities.Orders AS Order ON (Customer.Id  = Order.CustomerId ))", sql);
            // Entity SQL writes a list as a set: "IN {...}".
            Assert.Contains("Order.Id in {1,2}", sql);

            // A LIKE value's own wildcard is escaped.
            SimpleCondition like = query.CreateSimpleCondition();
            like.BaseExpr = query.CreateEntityAttrExpr(edmx, attr("Customer", "Name"));
            like.Operator = edmx.Operators.FindByID("StartsWith");
            // The value's own underscore is escaped and StartsWith then appends %, giving 'A!_%'.
            like.Expressions[1].Value = "A_";
            query.Root.Conditions.Add(like);
            builder.BuildSQL();
            Assert.Contains("Customer.Name LIKE 'A!_%' ESCAPE '!'", builder.Result.SQL);
        }

        [Fact]
        public void EntitySqlLazyCrossJoinTimeAndBuilderEvent()
        {
            var edmx = new DbModel();
            edmx.LoadFromEdmx(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "core", "shop.edmx"));
            var customer = (DbEntity)edmx.EntityRoot.FindSubEntity("Customer");
            // The first entity link of Customer is set to Cross, so the builder writes CROSS JOIN
            // with no ON clause.
            customer.EntityLinks.First().LnkType = TableLink.LinkType.Cross;
            // Order.Id stands for a time-of-day attribute.
            EntityAttr time = edmx.EntityRoot.FindSubEntity("Order").FindAttribute(EntityAttrProp.Caption, "Id");
            // The Time type makes the builder write the value as a TIME literal, as the final
            // check shows.
            time.DataType = DataType.Time;
            var query = new DbQuery { Model = edmx };
            query.Options.LazyJoins = true;
            Func<EntityAttr, string, SimpleCondition> add = (attr, value) => {
                SimpleCondition cond = query.CreateSimpleCondition();
                cond.BaseExpr = query.CreateEntityAttrExpr(edmx, attr);
                cond.Operator = edmx.Operators.FindByID("Equal");
                cond.Expressions[1].Value = value;
                query.Root.Conditions.Add(cond);
                return cond;
            };
            add(time, "10:30");
            // An empty predicate between the two conditions; the expected WHERE text shows no
            // trace of it.
            query.Root.Conditions.Add(query.CreatePredicate());
            SimpleCondition name = add(customer.FindAttribute(EntityAttrProp.Caption, "Name"), "Alice");
            var builder = new EntitySqlQueryBuilder(query);
            // The handler replaces the whole SQL of the name condition, so its value is what
            // appears in WHERE.
            builder.CondSqlGen += (sender, e) => { if (e.Condition == name) e.SQL = "Customer.Name = 'Anna'"; };
            builder.BuildSQL();
            string sql = builder.Result.SQL;
            Assert.Contains("CROSS JOIN ShopEntities.Customers AS Customer)", sql);
            Assert.DoesNotContain(" ON ", sql);
            // Spaces and newlines are collapsed before comparing, so only the tokens of the WHERE
            // clause and their order are checked.
            Assert.Equal("( Order.Id = TIME'10:30' AND Customer.Name = 'Anna' )", string.Join(" ", builder.Result.WhereClause.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)));
        }
    }
}
