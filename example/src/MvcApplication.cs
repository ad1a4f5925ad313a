using System;
using System.Data.SQLite;
using System.IO;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Web.Routing;

using Korzh.EasyQuery.Services.Db;

namespace EqExample
{
    public class MvcApplication : HttpApplication
    {
        public const string ModelId = "Demo";

        // The sample database, created at start when it is missing: two tables linked by Orders.CustomerId.
        const string DemoSql =
            "CREATE TABLE Customers (Id INTEGER PRIMARY KEY, Name TEXT NOT NULL, City TEXT);" +
            "CREATE TABLE Orders (Id INTEGER PRIMARY KEY, CustomerId INTEGER NOT NULL REFERENCES Customers(Id), OrderDate DATETIME, Amount REAL);" +
            "INSERT INTO Customers VALUES (1, 'Alfreds', 'Berlin'), (2, 'Bottom-Dollar', 'London'), (3, 'Chop-suey', 'Bern');" +
            "INSERT INTO Orders VALUES (1, 1, '2024-01-15', 100.5), (2, 1, '2024-02-20', 50), (3, 2, '2024-03-05', 75.25), (4, 3, '2024-03-28', 20);";

        /// <summary>The folder of the model file, the saved queries and the database: the site's App_Data.</summary>
        public static string DataPath { get; set; }

        static string ConnectionString => "Data Source=" + Path.Combine(DataPath, "demo.db");

        protected void Application_Start()
        {
            RouteTable.Routes.IgnoreRoute("{resource}.asmx/{*pathInfo}");
            RouteTable.Routes.MapRoute("Default", "{controller}/{action}/{id}",
                new { controller = "EasyQuery", action = "GetModel", id = UrlParameter.Optional });

            DataPath = HostingEnvironment.MapPath("~/App_Data");
            CreateDatabase();
        }

        /// <summary>Creates the sample database in DataPath when it is missing.</summary>
        public static void CreateDatabase()
        {
            if (File.Exists(Path.Combine(DataPath, "demo.db")))
                return;
            using (var connection = new SQLiteConnection(ConnectionString)) {
                connection.Open();
                using (var command = connection.CreateCommand()) {
                    command.CommandText = DemoSql;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// One service provider per request: the model and saved queries under App_Data, the SQLite database as its connection,
        /// the model kept in the session when there is one. The caller disposes the connection at the end of the request.
        /// </summary>
        public static EqServiceProviderDb CreateProvider(Func<string, object> sessionGetter, Action<string, object> sessionSetter)
        {
            var provider = new EqServiceProviderDb();
            provider.DataPath = DataPath;
            provider.DefaultModelId = ModelId;
            provider.Connection = new SQLiteConnection(ConnectionString);
            provider.StoreModelInSession = sessionGetter != null;
            provider.SessionGetter = sessionGetter;
            provider.SessionSetter = sessionSetter;
            return provider;
        }
    }
}
