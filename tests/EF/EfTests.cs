/*
 * Checks how EasyQuery reads an Entity Framework 6 model and turns queries into LINQ. The entity
 * classes and contexts here feed DbModel. Each test builds a query with NewQuery, AddColumn and
 * AddCondition, then runs it over an in-memory Effort database, over plain lists, or as a compiled
 * filter, and compares the rows flattened by Rows. EffortContext and the list-based runs both take
 * their data from Lists, so one set of expected strings serves both. xUnit creates a new EfTests
 * for each test, so the model field starts empty every time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using Korzh.EasyQuery;
using Korzh.EasyQuery.Db;
using Korzh.EasyQuery.EF;
using Xunit;
using DbModel = Korzh.EasyQuery.Db.DbModel;

namespace BackEnd.Tests.EF
{
    /// <summary>
    /// [ComplexType] makes EF6 store Address in its owner's columns instead of as an entity; the
    /// model test expects it as Customer's only sub-entity, with the ID Customer.Address.City.
    /// </summary>
    [ComplexType]
    public class Address
    {
        public string Street { get; set; }
        public string City { get; set; }
    }

    /// <summary>
    /// Id is the key by EF6 convention; the model test expects only Customer.Id and Customer.Name
    /// as Customer's own attributes, so neither the complex Address nor the [NotMapped] Display
    /// becomes one.
    /// </summary>
    public class Customer
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Address Address { get; set; }
        [NotMapped]
        public string Display { get { return Name + " (" + Id + ")"; } set { } }
    }

    /// <summary>
    /// Stored as its int value, so New is 0, Paid 1 and Sent 2; the InList condition "1,2" in
    /// LinqAggregatesAndEnumList selects Paid and Sent by these numbers.
    /// </summary>
    public enum OrderState { New, Paid, Sent }

    /// <summary>
    /// CustomerId beside the Customer navigation gives the link on CustomerId that the model test
    /// looks for; Qty, a long, is expected to come out as DataType.Int64.
    /// </summary>
    public class Order
    {
        public int Id { get; set; }
        public int CustomerId { get; set; }
        public Customer Customer { get; set; }
        public decimal Amount { get; set; }
        public long Qty { get; set; }
        public string Note { get; set; }
        public DateTime Placed { get; set; }
        public OrderState State { get; set; }
    }

    /// <summary>
    /// Code-first context: on SQL Server (never reached: the manifest token is fixed) for the model, and on
    /// Effort's in-memory EF6 provider (registered in the test App.config, pure managed: x64 and Arm) for the queries.
    /// </summary>
    public class ShopContext : DbContext
    {
        static ShopContext()
        {
            // Effort hooks into EF's configuration, which it can do only before EF is first used
            Effort.Provider.EffortProviderConfiguration.RegisterProvider();
            // With no initializer, creating a context never creates or checks a database;
            // EffortContext makes the schema itself with CreateIfNotExists, and the model test
            // reads the model without a server.
            Database.SetInitializer<ShopContext>(null);
        }
        public ShopContext(string connectionString) : base(connectionString) { }
        /// <summary>
        /// Passing true lets the context own the connection, so disposing the context also disposes
        /// the Effort connection.
        /// </summary>
        public ShopContext(DbConnection connection) : base(connection, true) { }
        public DbSet<Customer> Customers { get; set; }
        public DbSet<Order> Orders { get; set; }
    }

    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Four navigations to Person, three with keys named by [ForeignKey] (Reviewer's on the navigation, its key in a
    /// column of another name), declared before Person's.
    /// </summary>
    public class Paper
    {
        public int Id { get; set; }
        /// <summary>
        /// No attribute: EF6 pairs PersonId with the Person navigation by name, which gives the
        /// link PersonId=Id.
        /// </summary>
        public int PersonId { get; set; }
        /// <summary>
        /// Here [ForeignKey] sits on the key property and names its navigation, Writer; the key
        /// name does not follow the convention.
        /// </summary>
        [ForeignKey("Writer")]
        public int WriterRef { get; set; }
        [ForeignKey("Editor")]
        public int EditorId { get; set; }
        /// <summary>
        /// The column name differs from the property name, so the link condition reads reviewer_ref
        /// and not ReviewerRef.
        /// </summary>
        [Column("reviewer_ref")]
        public int ReviewerRef { get; set; }
        public Person Writer { get; set; }
        public Person Editor { get; set; }
        /// <summary>
        /// Here [ForeignKey] sits on the navigation and names the key property; the link must take
        /// that property's column, reviewer_ref.
        /// </summary>
        [ForeignKey("ReviewerRef")]
        public Person Reviewer { get; set; }
        public Person Person { get; set; }
        /// <summary>
        /// A complex type holding another complex type; its columns are named Filing_Shelf and
        /// Filing_Address_City.
        /// </summary>
        public Filing Filing { get; set; }
        /// <summary>
        /// Only the first part of the composite key is renamed, so the links read room_ref=Room and
        /// RowRef=Row.
        /// </summary>
        [Column("room_ref")]
        public int RoomRef { get; set; }
        public int RowRef { get; set; }
        /// <summary>
        /// Lists the key properties in Shelf's key order, Room then Row.
        /// </summary>
        [ForeignKey("RoomRef, RowRef")]
        public Shelf Shelf { get; set; }
        /// <summary>
        /// No key property, so EF6 adds the columns Spare_Room and Spare_Row, one for each part of
        /// Shelf's key.
        /// </summary>
        public Shelf Spare { get; set; }
        /// <summary>
        /// No key property either; the added column is Label_Code, after Tag's string key.
        /// </summary>
        public Tag Label { get; set; }
    }

    /// <summary>A key of two columns, named by their properties ([Column] gives only the order).</summary>
    public class Shelf
    {
        /// <summary>
        /// Column Order decides which key part comes first, which the two-part [ForeignKey] on
        /// Paper.Shelf follows.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key, Column(Order = 0)]
        public int Room { get; set; }
        [System.ComponentModel.DataAnnotations.Key, Column(Order = 1)]
        public int Row { get; set; }
    }

    public class Tag
    {
        /// <summary>
        /// The key is named explicitly because Code is not found as a key by convention.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Key]
        public string Code { get; set; }
    }

    /// <summary>A complex type holding another.</summary>
    [ComplexType]
    public class Filing
    {
        /// <summary>
        /// TypeName without Name leaves the column with EF6's name, Filing_Shelf.
        /// </summary>
        [Column(TypeName = "nvarchar")]
        public string Shelf { get; set; }
        public Address Address { get; set; }
    }

    /// <summary>Read by reflection only; the dependent set comes first.</summary>
    public class PaperContext : DbContext
    {
        public DbSet<Paper> Papers { get; set; }
        public DbSet<Person> People { get; set; }
        public DbSet<Shelf> Shelves { get; set; }
        public DbSet<Tag> Tags { get; set; }
    }

    /// <summary>
    /// EF6 picks up this code-based configuration from the context's assembly; it replaces the
    /// manifest token resolver, so no SqlConnection is opened to learn the server version.
    /// </summary>
    public class ShopConfiguration : DbConfiguration
    {
        public ShopConfiguration() { SetManifestTokenResolver(new FixedTokenResolver()); }

        private class FixedTokenResolver : IManifestTokenResolver
        {
            private readonly DefaultManifestTokenResolver defaultResolver = new DefaultManifestTokenResolver();
            public string ResolveManifestToken(DbConnection connection)
            {
                // A SqlConnection gets the token "2008" without connecting; any other connection,
                // such as Effort's, goes to EF's default resolver.
                return connection is SqlConnection ? "2008" : defaultResolver.ResolveManifestToken(connection);
            }
        }
    }

    /// <summary>In-memory collections of the same entity types, for BuildIEnumerable.</summary>
    public class ShopLists
    {
        /// <summary>
        /// The builders look up one property for each entity type, so these mirror ShopContext's
        /// two sets.
        /// </summary>
        public List<Customer> Customers { get; set; }
        public List<Order> Orders { get; set; }
    }

    public class EfTests
    {
        /// <summary>
        /// Shared by NewQuery and Attr; several queries in one test use this same model object.
        /// </summary>
        private readonly DbModel model = new DbModel();

        /// <summary>
        /// Builds new objects on each call, so saving them in one context leaves another call's
        /// objects untouched. Each order points at its customer both by CustomerId and by
        /// reference, so joins work in memory as well as after saving. Ann has orders 1 and 2, Bob
        /// order 3, Cid order 4.
        /// </summary>
        private static ShopLists Lists()
        {
            var ann = new Customer { Id = 1, Name = "Ann", Address = new Address { City = "Berlin" } };
            var bob = new Customer { Id = 2, Name = "Bob", Address = new Address { City = "Paris" } };
            var cid = new Customer { Id = 3, Name = "Cid", Address = new Address { City = "Rome" } };
            return new ShopLists {
                Customers = new List<Customer> { ann, bob, cid },
                Orders = new List<Order> {
                    new Order { Id = 1, CustomerId = 1, Customer = ann, Amount = 10.5m, Qty = 2, Note = "x", Placed = new DateTime(2024, 1, 5), State = OrderState.Paid },
                    new Order { Id = 2, CustomerId = 1, Customer = ann, Amount = 20m, Qty = 3, Placed = new DateTime(2024, 3, 1) },
                    new Order { Id = 3, CustomerId = 2, Customer = bob, Amount = 7m, Qty = 1, Placed = new DateTime(2024, 2, 9), State = OrderState.Sent },
                    new Order { Id = 4, CustomerId = 3, Customer = cid, Amount = 3m, Qty = 5, Note = "y", Placed = new DateTime(2024, 2, 2) } }
            };
        }

        /// <summary>The context on Effort, holding the rows of Lists().</summary>
        private static ShopContext EffortContext()
        {
            // A transient Effort connection is a private, empty in-memory database that lives only
            // as long as the connection; the caller disposes the context, and that disposes the
            // connection too.
            var ctx = new ShopContext(Effort.DbConnectionFactory.CreateTransient());
            // Creates the tables from the model; it is needed because the static constructor
            // turned off the initializer.
            ctx.Database.CreateIfNotExists();
            var lists = Lists();
            ctx.Customers.AddRange(lists.Customers);
            ctx.Orders.AddRange(lists.Orders);
            ctx.SaveChanges();
            return ctx;
        }

        private Korzh.EasyQuery.Query NewQuery()
        {
            // Reloads the model from the context type on each call, so Attr and the helpers find
            // attributes by ID even in a test that builds several queries.
            model.LoadFromContext(typeof(ShopContext));
            return new Korzh.EasyQuery.Db.DbQuery { Model = model };
        }

        private EntityAttr Attr(string id)
        {
            // Searches the whole entity tree, so nested IDs such as Customer.Address.City resolve
            // as well.
            return model.EntityRoot.FindAttribute(EntityAttrProp.ID, id);
        }

        private static void AddColumn(Korzh.EasyQuery.Query query, string attrId, SortDirection sorting = SortDirection.None, string aggr = null)
        {
            var column = query.CreateColumn();
            EqExpression expr = query.CreateEntityAttrExpr(query.Model, query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, attrId));
            // A non-null aggr, such as SUM, wraps the attribute; the builders then group by the
            // plain columns, one row per customer in the aggregate tests.
            column.Expr = aggr == null ? expr : query.CreateAggrFuncExpr(query.Model, aggr, expr);
            query.Columns.Add(column);
            column.Sorting = sorting;
        }

        private static void AddCondition(Korzh.EasyQuery.Query query, string attrId, string operatorId, params string[] values)
        {
            // Values fill Expressions[1], [2] and so on, leaving Expressions[0] alone; NotNull
            // takes no value and NotBetween takes two.
            SimpleCondition cond = query.CreateSimpleCondition();
            cond.BaseExpr = query.CreateEntityAttrExpr(query.Model, query.Model.EntityRoot.FindAttribute(EntityAttrProp.ID, attrId));
            cond.Operator = query.Model.Operators.FindByID(operatorId);
            for (int i = 0; i < values.Length; i++)
                cond.Expressions[i + 1].Value = values[i];
            // Conditions in the root group must all hold: in LinqOverContext, Qty above 1 together
            // with a Note keeps only orders 1 and 4.
            query.Root.Conditions.Add(cond);
        }

        /// <summary>Each result object as its property values joined by "|", in property order.</summary>
        private static List<string> Rows(System.Collections.IEnumerable result)
        {
            // The expected strings assume reflection returns the result type's properties in
            // column order. The invariant culture keeps 10.5 with a dot and prints a DateTime as
            // month/day/year with time.
            var rows = new List<string>();
            foreach (object row in result)
                rows.Add(string.Join("|", row.GetType().GetProperties().Select(p => Convert.ToString(p.GetValue(row, null), System.Globalization.CultureInfo.InvariantCulture))));
            return rows;
        }

        [Fact]
        public void ModelFromDbContextWithoutDatabase()
        {
            // The string only names a server: nothing is queried and the manifest token is fixed,
            // so building the model needs no database.
            using (var ctx = new ShopContext("Data Source=localhost;Initial Catalog=Shop;Integrated Security=True"))
                model.LoadFromDBContext(ctx);

            Assert.Equal(new[] { "Customer", "Order" }, model.EntityRoot.SubEntities.Select(e => e.Name).OrderBy(n => n));
            var customer = model.EntityRoot.SubEntities.First(e => e.Name == "Customer");
            Assert.Equal(new[] { "Customer.Id", "Customer.Name" }, customer.Attributes.Select(a => a.ID).OrderBy(n => n));
            Assert.Equal("Customer.Address.City", customer.SubEntities.Single().Attributes.First(a => a.Caption == "City").ID);
            Assert.Equal(typeof(Customer), Attr("Customer.Address.City").ObjInfo.BaseType);
            Assert.Equal(DataType.Int64, Attr("Order.Qty").DataType);
            Assert.Equal(new[] { "Customers", "Orders" }, model.Tables.Cast<DbTable>().Select(t => t.Name).OrderBy(n => n));
            Assert.Contains(model.Links.Cast<TableLink>(), l => l.Conditions.Cast<TableLink.Condition>().Any(c => c.Expr2 == "CustomerId"));
            // NavPropNames maps the dependent type, then the principal type, to the name of the
            // navigation property.
            Assert.Equal("Customer", model.NavPropNames[typeof(Order)][typeof(Customer)]);

            var byReflection = new DbModel();
#pragma warning disable 618
            // Warning 618 is the obsolete warning; this overload takes the context type and must
            // find the same two entities by reflection.
            byReflection.LoadFromDBContext(typeof(ShopContext));
#pragma warning restore 618
            Assert.Equal(new[] { "Customer", "Order" }, byReflection.EntityRoot.SubEntities.Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void ModelFromContextTypeByReflection()
        {
#pragma warning disable 618
            // The link conditions are sorted before they are joined, so the expected string does
            // not depend on the order in which links are found.
            model.LoadFromDBContext(typeof(PaperContext));
#pragma warning restore 618
            // each navigation has its own key, none invented; one without a key property has EF6's <navigation>_<key> columns
            Assert.Equal("EditorId=Id; Label_Code=Code; PersonId=Id; reviewer_ref=Id; room_ref=Room; RowRef=Row; Spare_Room=Room; Spare_Row=Row; WriterRef=Id", string.Join("; ", model.Links.Cast<TableLink>()
                .SelectMany(l => l.Conditions.Cast<TableLink.Condition>()).Select(c => c.Expr1 + "=" + c.Expr2).OrderBy(s => s)));
            // Papers comes before People, and still Paper's navigations are in the graph
            Assert.Equal("Person", model.NavPropNames[typeof(Paper)][typeof(Person)]);
            // a nested complex type's column has the whole property path, as EF6 names it
            Assert.Equal("Filing_Address_City", model.EntityRoot.FindAttribute(EntityAttrProp.Caption, "City").Expr);
            // a [Column] without a name keeps the column EF6 gives it
            Assert.Equal("Filing_Shelf", model.EntityRoot.FindAttribute(EntityAttrProp.Caption, "Shelf").Expr);
        }

        [Fact]
        public void LinqOverContext()
        {
            var query = NewQuery();
            AddColumn(query, "Customer.Name", SortDirection.Descending);
            AddColumn(query, "Order.Amount", SortDirection.None, "SUM");
            // Trace: order 1 (Ann, Qty 2, Note x, 10.5) and order 4 (Cid, Qty 5, Note y, 3) pass;
            // order 2 has no Note and order 3 has Qty 1. Sorted by name descending, the groups are
            // Cid then Ann.
            AddCondition(query, "Order.Qty", "GreaterThan", "1");
            AddCondition(query, "Order.Note", "NotNull");
            using (var ctx = EffortContext()) {
                // EF refuses Skip before OrderBy: the page is cut from the sorted groups (Cid, Ann)
                var builder = new LinqQueryBuilder(query) { Skip = 1, Take = 1 };
                Assert.Equal(new[] { "Ann|10.5" }, Rows(builder.Build(ctx)));
                // Without Skip and Take, both groups come back.
                builder = new LinqQueryBuilder(query);
                Assert.Equal(new[] { "Cid|3", "Ann|10.5" }, Rows(builder.Build(ctx)));
            }
        }

        [Fact]
        public void LinqSortingAndDistinct()
        {
            // the second sort column orders within the first, over EF and in memory
            var query = NewQuery();
            AddColumn(query, "Customer.Name", SortDirection.Ascending);
            AddColumn(query, "Order.Amount", SortDirection.Ascending);
            // Ann's two orders are sorted by Amount within her name: 10.5 before 20.
            var expected = new[] { "Ann|10.5", "Ann|20", "Bob|7", "Cid|3" };
            Assert.Equal(expected, Rows(new LinqQueryBuilder(query).BuildIEnumerable(Lists())));
            using (var ctx = EffortContext()) {
                Assert.Equal(expected, Rows(new LinqQueryBuilder(query).Build(ctx)));

                // DISTINCT keeps the order: the names of the orders (Ann twice), descending
                var distinct = NewQuery();
                AddColumn(distinct, "Customer.Name", SortDirection.Descending);
                // Every amount (10.5, 20, 7, 3) passes, giving one name for each order, Ann twice;
                // DISTINCT leaves three.
                AddCondition(distinct, "Order.Amount", "GreaterThan", "0");
                distinct.Options.SelectDistinct = true;
                Assert.Equal(new[] { "Cid", "Bob", "Ann" }, Rows(new LinqQueryBuilder(distinct).Build(ctx)));
            }
            // the builders share one dynamic assembly
            Assert.Single(AppDomain.CurrentDomain.GetAssemblies(), a => a.GetName().Name == "EqAssembly");
        }

        [Fact]
        public void LinqAggregatesAndEnumList()
        {
            // AVG of an int, MAX and MIN of a date, by customer; only the orders whose state is in the list (Paid, Sent)
            var query = NewQuery();
            AddColumn(query, "Customer.Name", SortDirection.Ascending);
            // AVG of Order.Id for each customer: Ann's ids 1 and 2 give 1.5, Bob has 3, Cid has 4.
            AddColumn(query, "Order.Id", SortDirection.None, "AVG");
            AddColumn(query, "Order.Placed", SortDirection.None, "MAX");
            var all = new[] { "Ann|1.5|03/01/2024 00:00:00", "Bob|3|02/09/2024 00:00:00", "Cid|4|02/02/2024 00:00:00" };
            using (var ctx = EffortContext()) {
                Assert.Equal(all, Rows(new LinqQueryBuilder(query).Build(ctx)));
                // Added to the same query after the first build, so the next builder sees it:
                // order 1 (Paid) and order 3 (Sent) remain, which drops Cid and leaves Ann's
                // average at 1.
                AddCondition(query, "Order.State", "InList", "1,2");
                Assert.Equal(new[] { "Ann|1|01/05/2024 00:00:00", "Bob|3|02/09/2024 00:00:00" }, Rows(new LinqQueryBuilder(query).Build(ctx)));
            }

            // grouping over in-memory data: BuildIEnumerable and Build over queryable lists
            var sum = NewQuery();
            AddColumn(sum, "Customer.Name", SortDirection.Ascending);
            AddColumn(sum, "Order.Amount", SortDirection.None, "SUM");
            AddColumn(sum, "Order.Id", SortDirection.None, "COUNT");
            AddColumn(sum, "Order.Placed", SortDirection.None, "MIN");
            // Ann: 10.5 + 20 = 30.5 over 2 orders, and her earliest order is order 1; Bob and Cid
            // each have a single order.
            var sums = new[] { "Ann|30.5|2|01/05/2024 00:00:00", "Bob|7|1|02/09/2024 00:00:00", "Cid|3|1|02/02/2024 00:00:00" };
            Assert.Equal(sums, Rows(new LinqQueryBuilder(sum).BuildIEnumerable(Lists())));
            var lists = Lists();
            // An anonymous object with IQueryable properties also serves as a context, with one
            // property for each entity type.
            Assert.Equal(sums, Rows(new LinqQueryBuilder(sum).Build(new { Customers = lists.Customers.AsQueryable(), Orders = lists.Orders.AsQueryable() })));
        }

        [Fact]
        public void FilterExpression()
        {
            var query = NewQuery();
            // Quantities 2, 3, 1, 5: only orders 1 and 3 have at most 2.
            AddCondition(query, "Order.Qty", "LessOrEqual", "2");
            // Build<Order> yields a filter over Order alone; compiled, it runs as a plain
            // predicate over the list.
            var where = new LinqQueryBuilder(query).Build<Order>().WhereExpression.Compile();
            Assert.Equal(new[] { 1, 3 }, Lists().Orders.Where(where).Select(o => o.Id));
            // NOT BETWEEN 1 AND 2 leaves out both ends (quantities 2, 3, 1, 5)
            query.Root.Conditions.Clear();
            AddCondition(query, "Order.Qty", "NotBetween", "1", "2");
            where = new LinqQueryBuilder(query).Build<Order>().WhereExpression.Compile();
            Assert.Equal(new[] { 2, 4 }, Lists().Orders.Where(where).Select(o => o.Id));
        }

        [Fact]
        public void InMemoryJoinedCollections()
        {
            var query = NewQuery();
            AddColumn(query, "Order.Amount", SortDirection.Ascending);
            AddColumn(query, "Customer.Name");
            AddCondition(query, "Order.Amount", "GreaterThan", "5");
            // Order 4 (3) fails the condition; the rest are sorted by Amount. Each row lists
            // Amount before Name, following the column order.
            Assert.Equal(new[] { "7|Bob", "10.5|Ann", "20|Ann" }, Rows(new LinqQueryBuilder(query).BuildIEnumerable(Lists())));

            var single = NewQuery();
            AddColumn(single, "Customer.Name", SortDirection.Descending);
            // With only a Customer attribute, the query runs over customers: one row each, three
            // names for four orders.
            Assert.Equal(new[] { "Cid", "Bob", "Ann" }, Rows(new LinqQueryBuilder(single).BuildIEnumerable(Lists())));
        }

        [Fact]
        public void ContextWithoutPropertyForEntityType()
        {
            var query = NewQuery();
            AddColumn(query, "Order.Amount");
            // The object has Customers only, so no property is found for Order and the builder
            // throws LinqQueryBuilderError.
            var error = Assert.Throws<LinqQueryBuilderError>(() => new LinqQueryBuilder(query).Build(new { Customers = Lists().Customers.AsQueryable() }));
            Assert.Equal("No context property for type 'Order'", error.Message);
        }
    }
}
