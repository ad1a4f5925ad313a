/*
 * Adapts an in-memory DBModel tree to the DbGate metadata contract: tables, columns and column
 * types are read from the model's children and their named parameters. One model is held in a
 * single field, shared by the Connection property, GetConnection and CheckConnection.
 * CoreGetTables, CoreGetLinks and CoreGetFieldsBySQL call CheckConnection first, which throws
 * Error when that field is null. Column types are resolved in two steps: the raw DATA_TYPE name is
 * looked up in a DATATYPE/MAPPED_TYPE table, then the mapped name goes through
 * GetDataTypeByOdbcType.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

using Datagaps.Data;
using Datagaps.Entities;

namespace Korzh.EasyQuery.DataGates
{
    public class GenericDbGate : DbGate
    {
        #region InnerClasses

        /// <summary>
        /// Exception thrown by CheckConnection when no model is assigned; it only carries a
        /// message.
        /// </summary>
        public class Error : Exception
        {
            public Error(string message)
                : base(message)
            {
            }
        }

        #endregion

        /// <summary>
        /// The one model every metadata method reads; the constructor seeds it with an empty
        /// DBModel, so it is null only after a caller assigns null.
        /// </summary>
        private DBModel _connection;

        public override string GetName()
        {
            var DatabaseType = string.Empty;

            // The cast needs Connection to be a Repository; any other DBModel makes it throw
            // InvalidCastException before the switch runs.
            switch (((Repository)Connection).DBType)
            {
                case SupportedDBType.DBType_MssqlServer:
                    break;
                case SupportedDBType.DBType_Oracle:
                    break;


                case SupportedDBType.DBType_Firebird:
                    break;

                case SupportedDBType.DBType_Sybase:
                    break;
                case SupportedDBType.DBType_Netezza:
                    break;
                case SupportedDBType.DBType_Teradata:
                    break;
                case SupportedDBType.DBType_PostgreSQL:
                    break;
            }

            // The name returned is the same whatever DBType the repository reports.
            return "ODBC";
        }

        /// <summary>
        /// Maps the repository's DBType to a dialect name, for example DBType_MssqlServer gives "MS
        /// SQL"; types with no case, such as Sybase, Netezza or Teradata, get an empty string.
        /// </summary>
        public override string GetSqlDialect()
        {
            string DatabaseType = string.Empty;
            switch (((Repository)Connection).DBType)
            {
                case SupportedDBType.DBType_Oracle:
                    DatabaseType = "ORACLE";
                    break;

                case SupportedDBType.DBType_MssqlServer:
                    DatabaseType = "MS SQL";
                    break;

                case SupportedDBType.DBType_Firebird:
                    DatabaseType = "FIREBIRD";
                    break;

                case SupportedDBType.DBType_PostgreSQL:
                    DatabaseType = "POSTGRESQL";
                    break;
            }

            return DatabaseType;
        }

        public override DBModel Connection
        {
            get { return _connection; }
            // A null assigned here is accepted and only fails later, when CheckConnection runs.
            set { _connection=value; }
        }

        protected override DBModel GetConnection()
        {
            
            return _connection;
        }



        /// <summary>
        /// Precondition guard for the metadata methods: it throws if the model is null and
        /// otherwise marks the gate as connected.
        /// </summary>
        protected void CheckConnection()
        {
            if (_connection == null)
                throw new Error("Connection is null");

            Connected = true;
        }

        public GenericDbGate()
        {
            _connection = new DBModel();
        }


        /// <summary>
        /// Connected state is not tracked; the getter reports true whatever SetConnected receives.
        /// </summary>
        protected override bool GetConnected()
        {
            return true;
        }

        protected override void SetConnected(bool connected)
        {
        }


        /// <summary>
        /// "UID" and "PWD" are the standard ODBC connection-string keys for user name and password.
        /// </summary>
        protected override string GetUidName()
        {
            return "UID";
        }

        protected override string GetPwdName()
        {
            return "PWD";
        }

        protected override void CoreGetDatabases(DbInfoList databases)
        {
            databases.Clear();
        }

        protected override async Task<DbTableInfoList> CoreGetTables(string dbName, string schemaName)
        {
            var tables = new DbTableInfoList();

            CheckConnection();

            List<DBModel> modelObjs = new List<DBModel>();
            foreach (DBModel k in Connection.Children)
            {
                if (k.Owner_Name.Equals(schemaName, StringComparison.InvariantCultureIgnoreCase))
                    modelObjs.Add(k);
            }

            var schemaobj = new DBModel();

            if (schemaobj != null)
            {
                
                // Each top-level child of the model becomes one table entry, with names built by
                // getTableInfoModel from the dialect.
                foreach (DBModel q in Connection.Children)
                {
                    DbTableInfo dbTableInfo = null;
                    dbTableInfo = getTableInfoModel(q,dbName,schemaName);
                    tables.Add(dbTableInfo);
                }
            }

            return tables;
        }
        #region ExcelImpl

        /// <summary>
        /// Builds a DbTableInfo whose database and schema parts depend on the dialect; it starts
        /// from a name-only entry, which the default case keeps.
        /// </summary>
        private DbTableInfo getTableInfoModel(DBModel table, string dbname, string schemaName)
        {
            var tableName = table.Name;
            DbTableInfo tempdbtableinfo = new DbTableInfo(table.Name);
            string owner = "";

            // Table nodes carry their own OWNER parameter; for any other node type the caller's
            // schemaName is used as the owner.
            if (table.ModelType == BIModelType.BIModelType_Table)
            {
                owner= TypeHelper.ToString(table.GetParameterValue("OWNER"));
            }
            else
            {
                owner = schemaName;
            }

            // Example for a table "ORDERS" in schema "SALES" of database "DB1": Firebird and
            // PostgreSQL give ("DB1","SALES","ORDERS"); Oracle sets both DBName and SchemaName to
            // "DB1".
            switch (_connection.DBType)
            {
                case SupportedDBType.DBType_Firebird:
                    tempdbtableinfo = new DbTableInfo(dbname, schemaName, table.Name);
                    break;
                case SupportedDBType.DBType_Oracle:
                    tempdbtableinfo = new DbTableInfo(table.Name) { DBName = dbname, SchemaName = dbname};
                    break;
                case SupportedDBType.DBType_MssqlServer:
                    // MS SQL uses the owner for both the database and the schema parts; for
                    // example, OWNER "dbo" gives ("dbo","dbo",table name).
                    tempdbtableinfo = new DbTableInfo(owner, owner, table.Name);
                    break;
                case SupportedDBType.DBType_PostgreSQL:
                    tempdbtableinfo = new DbTableInfo(dbname, schemaName, table.Name);
                    break;
                default:
                    break;
            }
            return tempdbtableinfo;

        }
        #endregion

        protected override async Task CoreGetLinks(string dbName, string schemaName, DbLinkInfoList links, List<string> TablesList)
        {
            links.Clear();
            CheckConnection();

            DataTable constraintsTable = null;


            Connection.Children.Where(k => k.Name.Equals(schemaName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();


            if (constraintsTable != null)
            {
                foreach (DataRow row in constraintsTable.Rows)
                {
                    // Each constraint row becomes one link, with the primary-key table first, then
                    // the foreign-key table, then the two column names in that order.
                    var tablePk = (string)row["PK_TABLE_NAME"];
                    var columnPk = (string)row["PK_COLUMN_NAME"];
                    var tableFk = (string)row["FK_TABLE_NAME"];
                    var columnFk = (string)row["FK_COLUMN_NAME"];
                    links.Add(new DbLinkInfo(tablePk, tableFk, columnPk, columnFk));
                }
            }
        }

        /// <summary>
        /// Single-table overload: the list is cleared first, so it holds only the columns of
        /// tableName.
        /// </summary>
        protected override void CoreGetFields(string dbName, string schemaName, string tableName, DbFieldInfoList fields)
        {
            fields.Clear();

            var fieldObjs = new List<DBModel>();

            // Matches on the schema node's Name; if nothing matches, schemaobj is null and no
            // schema node is gathered.
            var schemaobj = Connection.Children.Where(k => k.Name.Equals(schemaName, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();


            if (schemaobj != null && schemaobj.Children.Count == 0)
            {
                fieldObjs.Add(schemaobj);
            }
            else if (schemaobj != null)
            {
                if (schemaobj.Children[0].Children.Count == 0)
                {
                    fieldObjs.Add(schemaobj);
                }
                else
                {
                    if (schemaobj.Children[0].Children[0].Children.Count == 0)
                    {
                        fieldObjs.Add(schemaobj);
                    }
                }

            }


            // Case-insensitive match through ToUpper; if two children differ only in case, the
            // first one wins.
            DBModel tableobj = Connection.Children.Where(r => r.Name.ToUpper() == tableName.ToUpper()).FirstOrDefault();

            if (tableobj == null)
            {
                tableobj = new DBModel();
                tableobj.Name = tableName;
            }


            var dtypes = new List<string>();

            dtypes.Add(tableobj.Name);
            DataSet dt;



            // An unknown table name leaves tableobj as a new, empty model, so the loop adds no fields.
            var childcount = tableobj.Children.Count;

            dt = new DataSet();
            foreach (DBModel k in tableobj.Children)
            {
                var length = TypeHelper.ToInt(k.GetParameterValue("DATA_LENGTH"));
                var datatype = TypeHelper.ToString(k.GetParameterValue("DATA_TYPE"));
                var owner = TypeHelper.ToString(k.GetParameterValue("OWNER"));

                // Owner holds the requested table name, while Schema holds the column's own OWNER
                // parameter.
                var column = new DbFieldInfo
                {
                    Name = k.Name,
                    Owner = tableName,
                    Schema = owner,
                    Size = length
                };
                if (dt.Tables.Count > 0 && dt.Tables[0].Rows.Count > 0)
                {
                    // Single quotes are doubled so the name stays inside the DataTable.Select
                    // literal; for example O'X becomes 'O''X'. A null type name becomes an empty
                    // one.
                    var rows = dt.Tables[0].Select("DATATYPE='" + (datatype ?? string.Empty).Replace("'", "''") + "'");
                    if (rows.Length > 0)
                    {
                        // MAPPED_TYPE holds the generic type name that GetDataTypeByOdbcType turns
                        // into a DataType.
                        column.FieldType = GetDataTypeByOdbcType(rows[0]["MAPPED_TYPE"].ToString());
                    }
                    else
                    {
                        // when the datatype name is not available in the sample(collected at app build time) data type collections,
                        // the type will be set as unknown. In such cases, a data collection has to be triggered
                        // in order to build (and collect) the respective data type as sample
                        column.FieldType = DataType.ftUnknown;
                    }
                }
                fields.Add(column);
            }
        }

        /// <summary>
        /// Multi-table overload: fields is not cleared, so the columns of every listed table are
        /// appended to what the list already holds.
        /// </summary>
        protected override async Task CoreGetFields(string dbName, string schemaName, List<string> tableNames, DbFieldInfoList fields)
        {
            var fieldObjs = new List<DBModel>();

            fieldObjs.Add(Connection);

            StaticValues staticvalues = new StaticValues();

            foreach (var name in tableNames)
            {
                var tableobj = Connection.Children.Where(r => r.Name.ToUpper() == name.ToUpper()).FirstOrDefault();

                // The type lookup table is taken from StaticValues for this DBType; when it has no
                // tables, it is loaded from TreeModelData and stored back for the next table name.
                var dt = staticvalues.GetdataSet(Connection.DBType);
                if (dt.Tables.Count == 0)
                {
                    dt = TreeModelData.Instance.GetModelDataTypes(((object)((Repository)Connection).DBType).ToString());

                    staticvalues.SetdataSet(dt, Connection.DBType);
                }
                // Table names with no matching child add no fields.
                if (tableobj != null)
                {
                    foreach (DBModel k in tableobj.Children)
                    {

                        var length = TypeHelper.ToInt(k.GetParameterValue("DATA_LENGTH"));
                        var datatype = TypeHelper.ToString(k.GetParameterValue("DATA_TYPE"));
                        var owner = TypeHelper.ToString(k.GetParameterValue("OWNER"));

                        // Unlike the single-table overload, Owner comes from the column's
                        // TABLE_NAME parameter and Schema is the database name.
                        var column = new DbFieldInfo
                        {
                            Name = k.Name,
                            Owner = TypeHelper.ToString(k.GetParameterValue("TABLE_NAME")),
                            Schema = dbName,
                            Size = length
                        };
                        if (dt.Tables.Count > 0 && dt.Tables[0].Rows.Count > 0)
                        {
                            // Any size suffix is dropped before the lookup; for example
                            // "VARCHAR2(50)" is looked up as "VARCHAR2".
                            var rows = dt.Tables[0].Select("DATATYPE='" + datatype.Split('(')[0].ToString().Replace("'", "''") + "'");
                            if (rows.Length > 0)
                            {
                                column.FieldType = GetDataTypeByOdbcType(rows[0]["MAPPED_TYPE"].ToString());
                            }
                            else
                            {
                                // when the datatype name is not available in the sample(collected at app build time) data type collections,
                                // the type will be set as unknown. In such cases, a data collection has to be triggered
                                // in order to build (and collect) the respective data type as sample
                                column.FieldType = DataType.ftUnknown;
                            }
                        }
                        fields.Add(column);
                    }
                }
            }
        }

        protected override void CoreGetFields(string dbName, DbFieldInfoList fields)
        {
            fields.Clear();
        }

        /// <summary>
        /// Per column, the length and type come from DATA_LENGTH and DATA_TYPE parameters, as in
        /// the other CoreGetFields overloads.
        /// </summary>
        protected override void CoreGetFieldsBySQL(string sql, DbFieldInfoList fields)
        {
            fields.Clear();
            CheckConnection();

            var fieldObjs = new ObservableCollection<DBModel>();

            foreach (DBModel k in fieldObjs)
            {
                var length = TypeHelper.ToInt(k.GetParameterValue("DATA_LENGTH"));
                var datatype = TypeHelper.ToString(k.GetParameterValue("DATA_TYPE"));

                var column = new DbFieldInfo
                {
                    Name = k.Name,
                    Size = length
                };
                // DATA_TYPE is expected to hold a System.Type here; if the cast or the conversion
                // throws, the column is marked ftUnknown instead of stopping the loop.
                try
                {
                    column.FieldType = Utils.GetDataTypeBySystemType((Type)k.GetParameterValue("DATA_TYPE"));
                }
                catch
                {
                    column.FieldType = DataType.ftUnknown;
                }
                fields.Add(column);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the mapped type name; several names share one result:
        /// INT64 and BIGINT give ftLargeint, and FLOAT, REAL and NUMERIC give ftDouble.
        /// </summary>
        private DataType GetDataTypeByOdbcType(string type)
        {
            switch (type)
            {
                case @"WORD": return DataType.ftWord;
                case @"STRING": return DataType.ftString;
                case @"INT64": return DataType.ftLargeint;
                case @"FLOAT": return DataType.ftDouble;
                case @"TIME": return DataType.ftTime;
                case @"DATETIME": return DataType.ftDatetime;
                case @"MEMO": return DataType.ftMemo;
                case @"WIDESTRING": return DataType.ftWideString;
                case @"BOOL": return DataType.ftBoolean;
                case @"DATE": return DataType.ftDate;
                case @"UNKNOW": return DataType.ftUnknown;
                case @"BYTE": return DataType.ftByte;
                case @"INT": return DataType.ftInteger;
                case @"BLOB": return DataType.ftBlob;
                case @"CURRENCY": return DataType.ftCurrency;
                case @"BIGINT": return DataType.ftLargeint;
                case @"CLOB": return DataType.ftClob;
                case @"REAL": return DataType.ftDouble;
                case @"NUMERIC": return DataType.ftDouble;
                // Any name not listed, including a lowercase form of a listed one such as "int",
                // falls through to ftUnknown.
                default: return DataType.ftUnknown;
            }
        }

        public override DbDataAdapter GetDataAdapter(string sqlText)
        {
            return null;
        }
    }
}
