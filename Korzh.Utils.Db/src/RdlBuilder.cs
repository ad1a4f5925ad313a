/*
 * Generates an RDL report definition (XML) for a SQL query: a table report by default, or a bar or
 * pie chart when ReportType asks for one. BuildToStream opens or reuses a SqlConnection, runs the
 * query schema-only to learn its column names into _columns, then hands the stream to one of three
 * builders, each of which writes the whole document through an XmlTextWriter. The data-source and
 * data-set header comes from WriteRdlStartTable or WriteRdlStart, which embed DataProvider,
 * ConnectionString and SqlCommand verbatim. The chart builders group by the first column and sum
 * the second, so they need at least two columns.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using System.Xml;


namespace Korzh.Utils.Db
{
    /// <summary>
    /// Holds the query, connection settings and chosen layout between calls. One instance can be
    /// built repeatedly, because _columns is refilled on each build and the SqlConnection is reused
    /// and left open.
    /// </summary>
    public class RdlBuilder
    {
        /// <summary>
        /// Query text. It is used both to read the column schema against the live connection and as
        /// the CommandText written into the report's data set, so it must run on the server at
        /// build time.
        /// </summary>
        public string SqlCommand { get; set; }
        /// <summary>
        /// Compared case-insensitively: "BarChart" and "PieChart" pick the chart layouts, and any
        /// other value, including null, yields the table report.
        /// </summary>
        public string ReportType { get; set; }
        /// <summary>
        /// Copied unchanged into the report's DataProvider element. It has no effect on how the
        /// builder itself connects, which is always through SqlConnection.
        /// </summary>
        public string DataProvider { get; set; }
        /// <summary>
        /// Assigning a connection also adopts its connection string when that string is non-empty,
        /// so the ConnectString written into the report matches the connection used for the schema
        /// read. An empty string keeps the previously set ConnectionString.
        /// </summary>
        public SqlConnection Connection {
            get { return _connection; }
            set {
                _connection = value;
                if (_connection != null && !string.IsNullOrEmpty( _connection.ConnectionString))
                {
                    _connectionString = _connection.ConnectionString;
                }
            }
        }

        /// <summary>
        /// The value is also pushed into the current SqlConnection if there is one. SqlConnection
        /// throws InvalidOperationException when its string is changed while it is open, so set
        /// this before the first build or on a closed connection.
        /// </summary>
        public string ConnectionString {
            get { return _connectionString; }
            set {
                _connectionString = value;
                if (_connection != null)
                {
                    _connection.ConnectionString = _connectionString;
                }
            }
        }

        /// <summary>
        /// Created by OpenConnection when none has been assigned, and left open after each build.
        /// </summary>
        private SqlConnection _connection = null;
        /// <summary>
        /// Source of the ConnectString element in the report and of the string given to a lazily
        /// created connection.
        /// </summary>
        private string _connectionString = null;
        /// <summary>
        /// Column names of the query's result, in result order. CollectColumnNames refills it at
        /// the start of every build, and all three builders read it.
        /// </summary>
        private ArrayList _columns = new ArrayList();

        public RdlBuilder() { }

        /// <summary>
        /// ReportType is not set here, so unless it is assigned afterwards the build takes the
        /// table path. Because no connection exists yet, the ConnectionString setter only stores
        /// the string.
        /// </summary>
        public RdlBuilder(string connectionString, string commandSql, string dataProvider)
        {
            this.ConnectionString = connectionString;
            this.SqlCommand = commandSql;
            this.DataProvider = dataProvider; 
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file or creates a new one. The stream is closed
        /// here because the builders only flush their writers.
        /// </summary>
        public void BuildToFile(string fileName)
        {
            FileStream fs = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            BuildToStream(fs);
            fs.Close(); 
        }

        /// <summary>
        /// The order matters: the connection must be open before the schema query, and _columns
        /// must be filled before any builder reads it. For example, ReportType "piechart" matches
        /// the second test because the comparison ignores case.
        /// </summary>
        public void BuildToStream(Stream stream)
        {
            OpenConnection();
            CollectColumnNames();
            // string.Compare with a null ReportType returns a nonzero value, so null falls through
            // to the table branch.
            if (string.Compare(ReportType, "BarChart", true) == 0)
            {
                this.BuildBarChartReport(stream);
            }
            else if (string.Compare(ReportType, "PieChart", true) == 0)
            {
                this.BuildPieChartReport(stream); 
            }
            else 
            {                     
                this.BuildTableReport(stream);
            }
        }

        /// <summary>
        /// Each step runs only when needed, so an assigned connection that is already open is used
        /// as it is.
        /// </summary>
        private void OpenConnection() {
            if (_connection == null)
            {
                _connection = new SqlConnection(); 
            }
            // Fills the string only when the connection has none, for example a freshly created
            // connection or one assigned with an empty string.
            if (string.IsNullOrEmpty(_connection.ConnectionString))
            {
                _connection.ConnectionString = ConnectionString; 
            }
            if (_connection.State != ConnectionState.Open)
            {
                // Open is skipped for a connection that is already open, which lets an assigned
                // open connection be reused across builds.
                _connection.Open(); 
            }
        }

        /// <summary>
        /// CommandBehavior.SchemaOnly returns column information without producing rows, so only
        /// the names are gathered here.
        /// </summary>
        private void CollectColumnNames() {
            // On the next line, this.SqlCommand is the string property; the local's type here is
            // the SqlClient class of the same name.
            SqlCommand command = _connection.CreateCommand(); 
            command.CommandText = this.SqlCommand;
            SqlDataReader reader = command.ExecuteReader(CommandBehavior.SchemaOnly);
            // The list is cleared before filling, so a second build on the same instance does not
            // append to the previous column list.
            _columns.Clear();
            // The index runs from 0 to FieldCount-1, so a three-column select yields three names
            // in select order. Duplicate names are kept as separate entries.
            for (int i = 0; i <= reader.FieldCount - 1; i++)
            {
                _columns.Add(reader.GetName(i));
            }
            // Closing the reader frees the connection for later commands; the connection itself
            // stays open.
            reader.Close();
        }
        
        #region Tabular Report
        /// <summary>
        /// Writes the header for the table layout: the single data source DataSource1 and the data
        /// set DataSet1, whose Fields list one entry per collected column. Unlike WriteRdlStart, it
        /// also writes a report Width and types each field through a namespaced element. It leaves
        /// Report as the open element, ready for Body.
        /// </summary>
        private void WriteRdlStartTable(XmlTextWriter writer)
        {         
            writer.WriteElementString("AutoRefresh", null, "0");
            writer.WriteStartElement("DataSources");
            writer.WriteStartElement("DataSource");
            // DataSource1 is the name that the Query's DataSourceName refers to below; the two
            // must match.
            writer.WriteAttributeString("Name", null, @"DataSource1"); 
                writer.WriteStartElement("ConnectionProperties"); 
                writer.WriteElementString("DataProvider", this.DataProvider);
                writer.WriteElementString("ConnectString", this.ConnectionString); 
                writer.WriteEndElement(); 
                // SecurityType and DataSourceID are written in the designer namespace that Report
                // maps to the rd prefix.
                writer.WriteElementString("SecurityType","http://schemas.microsoft.com/SQLServer/reporting/reportdesigner", "DataBase");
                // A fresh GUID is made per build, so two builds of the same query produce
                // different DataSourceID values.
                writer.WriteElementString("DataSourceID","http://schemas.microsoft.com/SQLServer/reporting/reportdesigner", Guid.NewGuid().ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
            // A fixed report width, independent of the table width computed in BuildTableReport.
            writer.WriteElementString("Width", "6in");
            writer.WriteStartElement("DataSets");
            writer.WriteStartElement("DataSet");
            // DataSet1 is the name each report item uses in its DataSetName.
            writer.WriteAttributeString("Name", null, @"DataSet1"); 
                writer.WriteStartElement("Query");
                writer.WriteElementString("DataSourceName","DataSource1"); 
                writer.WriteElementString("CommandText",this.SqlCommand);
                writer.WriteElementString("Timeout","30");
                writer.WriteEndElement();
                writer.WriteStartElement("Fields");
                foreach (string strColumn in _columns)
                {
                    writer.WriteStartElement("Field");
                    // The field Name replaces spaces with underscores, while DataField keeps the
                    // server's column name, and every expression elsewhere uses the Name. For
                    // example, column "Order Date" gives Name Order_Date, DataField "Order Date"
                    // and the expression =Fields!Order_Date.Value.
                    writer.WriteAttributeString("Name", null, strColumn.Replace(" ", "_"));
                    writer.WriteElementString("DataField", null, strColumn);                        
                    // strColumn is a string, so GetType() gives System.String and every field here
                    // is typed that way, whatever its type on the server.
                    writer.WriteElementString("TypeName", "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner", strColumn.GetType().ToString());
                    writer.WriteEndElement();                    
                }
                // Closes Fields, DataSet and DataSets in turn, leaving Report as the open element.
                writer.WriteEndElement(); 
            writer.WriteEndElement();
            writer.WriteEndElement();            
        }

        /// <summary>
        /// The chart counterpart of WriteRdlStartTable. It writes the same DataSource1/DataSet1
        /// header but no report Width, because the chart builders write their own section width,
        /// and it assigns field types by position. It is called right after the Report start tag.
        /// </summary>
        private void WriteRdlStart(XmlTextWriter writer)
        {
            writer.WriteElementString("AutoRefresh", null, "0");
            writer.WriteStartElement("DataSources");
            writer.WriteStartElement("DataSource");
                writer.WriteAttributeString("Name", null, @"DataSource1");
                writer.WriteStartElement("ConnectionProperties");
                writer.WriteElementString("DataProvider", this.DataProvider);
                writer.WriteElementString("ConnectString", this.ConnectionString);
                writer.WriteEndElement();
                writer.WriteElementString("SecurityType", "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner", "DataBase");
                writer.WriteElementString("DataSourceID", "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner", Guid.NewGuid().ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("DataSets");
            writer.WriteStartElement("DataSet");
                writer.WriteAttributeString("Name", null, @"DataSet1");
                writer.WriteStartElement("Query");
                    writer.WriteElementString("DataSourceName", "DataSource1");
                    writer.WriteElementString("CommandText", this.SqlCommand);
                    writer.WriteElementString("Timeout", "30");
                writer.WriteEndElement();
                writer.WriteStartElement("Fields");
                // Field types are assigned by position: the first column is typed as text and the
                // second as Int32, the value that the charts Sum; any further column, which the
                // chart layouts do not read, is typed as text.
                string[] type = new string[2] { "System.String", "System.Int32" };
                // j tracks the position of strColumn, so the type array can be indexed alongside
                // the foreach.
                int j = 0;
                foreach (string strColumn in _columns)
                {
                    writer.WriteStartElement("Field");
                    writer.WriteAttributeString("Name", null, strColumn.Replace(" ", "_"));
                    writer.WriteElementString("DataField", null, strColumn);
                    // WriteRaw bypasses the writer's namespace handling, so the rd: prefix here
                    // resolves only through the xmlns:rd declaration written on Report. For
                    // example, columns (Company, Total, Region) get String, Int32 and String.
                    writer.WriteRaw("<rd:TypeName>" + (j < type.Length ? type[j] : "System.String") + "</rd:TypeName>");
                    writer.WriteEndElement();
                    j++;
                }
                // Closes Fields, DataSet and DataSets, leaving Report open for ReportSections.
                writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Writes a one-table report: a header row of underlined column names and one details row
        /// of field values, with each column 1.5in wide. It relies on WriteRdlStartTable for the
        /// data source and fields, declares a different default namespace from the chart builders,
        /// and puts Body directly under Report with no ReportSections wrapper.
        /// </summary>
        private void BuildTableReport(Stream stream)
        {
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.Formatting = System.Xml.Formatting.Indented;
            // The XML declaration is written explicitly as a processing instruction before the
            // root element.
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
            writer.WriteStartElement("Report");
            // Namespace declarations are written as ordinary attributes on Report. The rd
            // declaration is the one that the later designer-namespace elements rely on.
            writer.WriteAttributeString("xmlns:rd", null, "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");
            writer.WriteAttributeString("xmlns:cl", null, "http://schemas.microsoft.com/sqlserver/reporting/2010/01/componentdefinition");
            writer.WriteAttributeString("xmlns", null, "http://schemas.microsoft.com/sqlserver/reporting/2005/01/reportdefinition");

            WriteRdlStartTable(writer);

            writer.WriteStartElement("Body");
            writer.WriteElementString("Height", "5in");
            writer.WriteStartElement("ReportItems");
            writer.WriteStartElement("Table");
            writer.WriteAttributeString("Name", null, "Table1");
            writer.WriteElementString("DataSetName", "DataSet1");
            writer.WriteElementString("Top", ".5in");
            writer.WriteElementString("Left", ".5in");
            writer.WriteElementString("Height", ".5in");
            // The table width is the column count times 1.5in, formatted with the invariant
            // culture so the decimal separator is always a point: 3 columns give "4.5in" and 4
            // give "6in". With zero columns the width is "0in" and no cells are written.
            writer.WriteElementString("Width", (_columns.Count*1.5).ToString(System.Globalization.CultureInfo.InvariantCulture) + "in");
            writer.WriteStartElement("TableColumns");
            // One TableColumn is written per collected column, 1.5in each, matching the per-cell
            // Width below, so together they add up to the table Width.
            for (int i = 0; i < _columns.Count; i++)
            {
                writer.WriteStartElement("TableColumn");
                writer.WriteElementString("Width", "1.5in");
                writer.WriteEndElement();
            }
            writer.WriteEndElement();

            // The header row shows each column's original name as static text.
            writer.WriteStartElement("Header");
            writer.WriteStartElement("TableRows");
            writer.WriteStartElement("TableRow");
            writer.WriteElementString("Height", ".25in");
            writer.WriteStartElement("TableCells");
            foreach (string strColumn in _columns)
            {
                writer.WriteStartElement("TableCell");
                writer.WriteStartElement("ReportItems");
                writer.WriteStartElement("Textbox");
                // The "Header" prefix keeps header textbox names distinct from the detail
                // textboxes, which use the bare underscored name, since textbox names must be
                // unique in a report. For example, "Order Date" becomes HeaderOrder_Date here and
                // Order_Date in Details.
                writer.WriteAttributeString("Name", null, "Header" + strColumn.Replace(" ", "_"));
                writer.WriteStartElement("Style");
                writer.WriteElementString("TextDecoration", "Underline");
                writer.WriteEndElement();
                writer.WriteElementString("Top", "0in");
                writer.WriteElementString("Left", "0in");
                writer.WriteElementString("Height", ".5in");
                writer.WriteElementString("Width", "1.5in");
                // The Value is the raw column name, spaces included, not a field expression.
                writer.WriteElementString("Value", strColumn);
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            // Closes TableCells, TableRow, TableRows and Header.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            // The details row repeats once per data row and binds each cell to its field through
            // the underscored field Name from WriteRdlStartTable.
            writer.WriteStartElement("Details");
            writer.WriteStartElement("TableRows");
            writer.WriteStartElement("TableRow");
            writer.WriteElementString("Height", ".25in");
            writer.WriteStartElement("TableCells");
            foreach (string strColumn in _columns)
            {
                writer.WriteStartElement("TableCell");
                writer.WriteStartElement("ReportItems");
                writer.WriteStartElement("Textbox");
                writer.WriteAttributeString("Name", null, strColumn.Replace(" ", "_"));
                writer.WriteStartElement("Style");
                // An empty Style element for detail cells, unlike the underlined header style.
                writer.WriteEndElement();
                writer.WriteElementString("Top", "0in");
                writer.WriteElementString("Left", "0in");
                writer.WriteElementString("Height", ".5in");
                writer.WriteElementString("Width", "1.5in");
                // For example, column "Unit Price" gives =Fields!Unit_Price.Value, matching the
                // field Name declared in the data set.
                writer.WriteElementString("Value", "=Fields!" + strColumn.Replace(" ", "_") + ".Value");
                // HideDuplicates takes a scope name, here the data set, so a cell whose value
                // equals the previous row's value is hidden.
                writer.WriteElementString("HideDuplicates", "DataSet1");
                writer.WriteEndElement();
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            // Closes TableCells, TableRow, TableRows, Details and Table.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();

            // Closes ReportItems, Body and finally Report.
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Flush pushes the buffered XML into the stream. The writer is not closed, so the
            // stream's lifetime stays with the caller.
            writer.Flush();
        }
        #endregion 

        #region Pie Chart 
        /// <summary>
        /// Writes a pie chart report: one category per distinct value of the first column, with
        /// each slice the sum of the second column over that category's rows. The data-bound parts
        /// are built with writer calls; the fixed axis, legend, title and styling blocks are
        /// inserted as verbatim XML through WriteRaw. With fewer than two collected columns,
        /// _columns[0] or _columns[1] throws ArgumentOutOfRangeException before the chart is
        /// finished.
        /// </summary>
        private void BuildPieChartReport(System.IO.Stream stream)
        {
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.Formatting = System.Xml.Formatting.Indented;
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
            writer.WriteStartElement("Report");
            writer.WriteAttributeString("xmlns:rd", null, "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");
            writer.WriteAttributeString("xmlns:cl", null, "http://schemas.microsoft.com/sqlserver/reporting/2010/01/componentdefinition");
            // This default namespace differs from BuildTableReport's and goes with the
            // ReportSections structure written below.
            writer.WriteAttributeString("xmlns", null, "http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition");         
            // Leaves the writer inside Report after DataSets, where ReportSections follows.
            WriteRdlStart(writer);           
            writer.WriteStartElement("ReportSections");
            writer.WriteStartElement("ReportSection");
            writer.WriteStartElement("Body");
            writer.WriteStartElement("ReportItems");
            writer.WriteStartElement(@"Chart");
            writer.WriteAttributeString("Name", null, "Chart1");
            // The category hierarchy groups rows by the first column. Group, sort and label all
            // use the same expression, so categories appear sorted by their value and labelled
            // with it.
            writer.WriteStartElement("ChartCategoryHierarchy");
            writer.WriteStartElement("ChartMembers");
            writer.WriteStartElement("ChartMember");
            writer.WriteStartElement("Group");
            writer.WriteAttributeString("Name", null, "Chart1_CategoryGroup");
            writer.WriteStartElement("GroupExpressions");
            // For example, a first column "Ship Country" gives =Fields!Ship_Country.Value.
            writer.WriteElementString("GroupExpression", null, "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SortExpressions");
            writer.WriteStartElement("SortExpression");
            writer.WriteElementString("Value", "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteElementString("Label", "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            // The series hierarchy has a single static member with a fixed literal label, so one
            // series holds all the slices.
            writer.WriteStartElement("ChartSeriesHierarchy"); 
            writer.WriteStartElement("ChartMembers");
            writer.WriteStartElement("ChartMember");
            writer.WriteElementString("Label", "Order Date Count");
            writer.WriteEndElement(); 
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("ChartData"); 
            writer.WriteStartElement("ChartSeriesCollection");
            writer.WriteStartElement("ChartSeries");
            // The series takes its name from the second column's underscored field name.
            writer.WriteAttributeString("Name", null, _columns[1].ToString().Replace(" ", "_")); 
            writer.WriteStartElement("ChartDataPoints");
            writer.WriteStartElement("ChartDataPoint");
            writer.WriteStartElement("ChartDataPointValues");
            // Sum aggregates the second column within each category group. For example, rows
            // (A,3), (A,4) and (B,5) give a slice of 7 for A and 5 for B.
            writer.WriteElementString("Y", "=Sum(Fields!" + _columns[1].ToString().Replace(" ", "_") + ".Value)");
            writer.WriteEndElement();
            writer.WriteStartElement("ChartDataLabel");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteStartElement("ChartMarker");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteElementString("DataElementOutput", "Output" );
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Type Shape sets this series apart from the bar builder's series, which has no Type
            // element.
            writer.WriteElementString("Type", "Shape" );
            writer.WriteElementString("Style", null );
            writer.WriteStartElement("ChartEmptyPoints");
            writer.WriteElementString("Style", null );
            writer.WriteStartElement("ChartMarker");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteStartElement("ChartDataLabel");
            writer.WriteElementString("Style", null );
            writer.WriteEndElement();
            writer.WriteEndElement();
            // These axis names must match the Name='Primary' axes written in the raw fragments
            // below.
            writer.WriteElementString("ValueAxisName", "Primary" );
            writer.WriteElementString("CategoryAxisName", "Primary" );
            writer.WriteStartElement("ChartSmartLabel");
            writer.WriteElementString("CalloutLineColor", "Black" );
            writer.WriteElementString("MinMovingDistance", "0pt" );
            writer.WriteEndElement(); 
            // Closes ChartSeries, ChartSeriesCollection and ChartData.
            writer.WriteEndElement();
            writer.WriteEndElement(); 
            writer.WriteEndElement(); 
            writer.WriteStartElement("ChartAreas");
            writer.WriteStartElement("ChartArea");
            // The two-argument overload writes attribute Name with value Default, with no
            // namespace.
            writer.WriteAttributeString("Name", "Default");
            writer.WriteStartElement("ChartCategoryAxes");

            // Fixed XML for the Primary and Secondary category axes. It uses single-quoted
            // attribute values, which XML accepts.
            string catCategory = @"<ChartAxis Name='Primary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Axis Title</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Enabled>False</Enabled>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>
                  <ChartAxis Name='Secondary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Axis Title</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Enabled>False</Enabled>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Location>Opposite</Location>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>";
            // WriteRaw inserts the text unchecked and unescaped, and the writer's element stack
            // does not see it. Every raw fragment must therefore be well-formed and
            // self-contained, so that the following WriteEndElement calls close the right
            // elements.
            writer.WriteRaw(catCategory);
            writer.WriteEndElement();
            writer.WriteStartElement("ChartValueAxes");
            // The same two-axis layout for the value axes, except that the major grid lines are
            // not disabled here.
            string valAxesCollect = @" <ChartAxis Name='Primary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Axis Title</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>
                  <ChartAxis Name='Secondary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Axis Title</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Location>Opposite</Location>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>";
             
            writer.WriteRaw(valAxesCollect);
            writer.WriteEndElement();
            writer.WriteStartElement("Style");
            writer.WriteElementString("BackgroundGradientType", "None");                                        
            writer.WriteEndElement();
            // Closes ChartArea and ChartAreas, so the raw fragments that follow land directly
            // inside Chart.
            writer.WriteEndElement();
            writer.WriteEndElement();
            
            // Fixed XML for the legend (bottom left, docked outside the chart area), a static
            // title caption, the BrightPastel palette and a border skin.
            string chartLegend = @"
            <ChartLegends>
              <ChartLegend Name='Default'>
                <Style>
                  <BackgroundGradientType>None</BackgroundGradientType>
                  <FontSize>8pt</FontSize>
                </Style>
                <Position>BottomLeft</Position>
                <DockOutsideChartArea>true</DockOutsideChartArea>
                <ChartLegendTitle>
                  <Caption />
                  <Style>
                    <FontSize>8pt</FontSize>
                    <FontWeight>Bold</FontWeight>
                    <TextAlign>Center</TextAlign>
                  </Style>
                </ChartLegendTitle>
                <HeaderSeparatorColor>Black</HeaderSeparatorColor>
                <ColumnSeparatorColor>Black</ColumnSeparatorColor>
              </ChartLegend>
            </ChartLegends>
            <ChartTitles>
              <ChartTitle Name='Default'>
                <Caption>Chart Title</Caption>
                <Style>
                  <BackgroundGradientType>None</BackgroundGradientType>
                  <FontWeight>Bold</FontWeight>
                  <TextAlign>General</TextAlign>
                  <VerticalAlign>Top</VerticalAlign>
                </Style>
              </ChartTitle>
            </ChartTitles>
            <Palette>BrightPastel</Palette>
            <ChartBorderSkin>
              <Style>
                <BackgroundColor>Gray</BackgroundColor>
                <BackgroundGradientType>None</BackgroundGradientType>
                <Color>White</Color>
              </Style>
            </ChartBorderSkin>";
            writer.WriteRaw(chartLegend);
            // DataSetName binds the chart to DataSet1, declared in WriteRdlStart. The rest of the
            // fragment sets the no-data message and the chart's position and size.
            string chartDataset = @"
            <ChartNoDataMessage Name='NoDataMessage'>
              <Caption>No Data Available</Caption>
              <Style>
                <BackgroundGradientType>None</BackgroundGradientType>
                <TextAlign>General</TextAlign>
                <VerticalAlign>Top</VerticalAlign>
              </Style>
            </ChartNoDataMessage>
            <DataSetName>DataSet1</DataSetName>
            <Top>0.24875in</Top>
            <Left>0.16542in</Left>
            <Height>6.27083in</Height>
            <Width>6.33458in</Width>
            <Style>
              <Border>
                <Color>LightGrey</Color>
                <Style>Solid</Style>
              </Border>
              <BackgroundColor>White</BackgroundColor>
              <BackgroundGradientType>None</BackgroundGradientType>
            </Style>";
            writer.WriteRaw(chartDataset);
            // Closes Chart and ReportItems, leaving Body open for its Height.
            writer.WriteEndElement();
            writer.WriteEndElement(); 
            // The body height equals the chart's Top plus Height from the fragment above: 0.24875
            // + 6.27083 = 6.51958in.
            writer.WriteElementString("Height", "6.51958in");
            writer.WriteElementString("Style", string.Empty);
            writer.WriteEndElement();
            // The section width equals the chart's Left plus Width: 0.16542 + 6.33458 = 6.5in.
            writer.WriteElementString("Width", "6.5in");
            writer.WriteStartElement("Page");
            writer.WriteElementString("LeftMargin", "1in");
            writer.WriteElementString("RightMargin", "1in");
            writer.WriteElementString("TopMargin", "1in");
            writer.WriteElementString("BottomMargin", "1in");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement(); 
            // Closes ReportSection and ReportSections, so the remaining raw elements are children
            // of Report.
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Written raw, so the rd: prefix depends on the declaration on Report.
            writer.WriteRaw(@"<rd:ReportUnitType>Inch</rd:ReportUnitType>");
            // A new GUID per build gives each generated report its own ReportID.
            writer.WriteRaw(@"<rd:ReportID>" + Guid.NewGuid().ToString() + "</rd:ReportID>");
            writer.WriteEndElement(); 
            // Flushes only, as the other builders do, leaving the stream open for the caller.
            writer.Flush();
        }
        #endregion 

        #region Bar Chart 
        /// <summary>
        /// Writes a bar chart report. Like the pie chart, it groups categories by the first column
        /// and sums the second, but its series hierarchy also groups by the first column, so each
        /// category value becomes its own series. It hides the primary category axis and uses its
        /// own size. It has the same need for at least two collected columns.
        /// </summary>
        private void BuildBarChartReport(Stream stream)
        {
            XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8);
            writer.Formatting = System.Xml.Formatting.Indented;
            writer.WriteProcessingInstruction("xml", "version=\"1.0\" encoding=\"utf-8\"");
            writer.WriteStartElement("Report");
            writer.WriteAttributeString("xmlns:rd", null, "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner");
            writer.WriteAttributeString("xmlns:cl", null, "http://schemas.microsoft.com/sqlserver/reporting/2010/01/componentdefinition");
            writer.WriteAttributeString("xmlns", null, "http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition");

            WriteRdlStart(writer);

            writer.WriteStartElement("ReportSections");
            writer.WriteStartElement("ReportSection");
            writer.WriteStartElement("Body");
            writer.WriteStartElement("ReportItems");
            writer.WriteStartElement(@"Chart");
            writer.WriteAttributeString("Name", null, "Chart1");
            writer.WriteStartElement("ChartCategoryHierarchy");
            writer.WriteStartElement("ChartMembers");
            writer.WriteStartElement("ChartMember");
            writer.WriteStartElement("Group");
            writer.WriteAttributeString("Name", null, "Chart1_CategoryGroup");
            writer.WriteStartElement("GroupExpressions");
            // The category group, sort and label all use the first column's field expression.
            writer.WriteElementString("GroupExpression", null, "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SortExpressions");
            writer.WriteStartElement("SortExpression");
            writer.WriteElementString("Value", "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteElementString("Label", "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Grouping series by the same field as the categories gives one series per category
            // value, each with a single data point. For example, categories A and B become series
            // A and B, each showing the sum for its own rows.
            writer.WriteStartElement("ChartSeriesHierarchy");
            writer.WriteStartElement("ChartMembers");
            writer.WriteStartElement("ChartMember");
            writer.WriteStartElement("Group");
            writer.WriteAttributeString("Name", null, "Chart1_SeriesGroup");
            writer.WriteStartElement("GroupExpressions");
            writer.WriteElementString("GroupExpression", null, "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteStartElement("SortExpressions");
            writer.WriteStartElement("SortExpression");
            writer.WriteElementString("Value", "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Series labels are the first column's values, so the legend lists the categories.
            writer.WriteElementString("Label", "=Fields!" + _columns[0].ToString().Replace(" ", "_") + ".Value");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            #region
            writer.WriteStartElement("ChartData");
            writer.WriteStartElement("ChartSeriesCollection");
            writer.WriteStartElement("ChartSeries");
            // The series takes its name from the second column's underscored field name.
            writer.WriteAttributeString("Name", null, this._columns[1].ToString().Replace(" ", "_"));
            writer.WriteStartElement("ChartDataPoints");
            writer.WriteStartElement("ChartDataPoint");
            writer.WriteStartElement("ChartDataPointValues");
            // As in the pie chart, Y is the second column summed within each group.
            writer.WriteElementString("Y", "=Sum(Fields!" + _columns[1].ToString().Replace(" ", "_") + ".Value)");
            writer.WriteEndElement();
            writer.WriteStartElement("ChartDataLabel");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteStartElement("ChartMarker");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteElementString("DataElementOutput", "Output");
            writer.WriteEndElement();
            writer.WriteEndElement();
            // No Type element is written here, in contrast to the pie builder's Type Shape.
            writer.WriteElementString("Style", null);
            writer.WriteStartElement("ChartEmptyPoints");
            writer.WriteElementString("Style", null);
            writer.WriteStartElement("ChartMarker");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteStartElement("ChartDataLabel");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteEndElement();
            // These names must match the Name='Primary' axes in the raw fragments below.
            writer.WriteElementString("ValueAxisName", "Primary");
            writer.WriteElementString("CategoryAxisName", "Primary");
            writer.WriteStartElement("ChartSmartLabel");
            writer.WriteElementString("CalloutLineColor", "Black");
            writer.WriteElementString("MinMovingDistance", "0pt");
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            #endregion
            writer.WriteStartElement("ChartAreas");
            writer.WriteStartElement("ChartArea");
            writer.WriteAttributeString("Name", "Default");
#region 
            // The Primary category axis is made invisible in this fragment, while the category
            // values still appear as series labels in the legend.
            writer.WriteStartElement("ChartCategoryAxes");

            // The axis captions in this fragment and the next are fixed text, not derived from the
            // column names.
            string catCategory = @"                  
                   <ChartAxis Name='Primary'>
                    <Visible>False</Visible>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Company</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Enabled>False</Enabled>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>
                  <ChartAxis Name='Secondary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Axis Title</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Enabled>False</Enabled>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Location>Opposite</Location>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>";
            // Raw text again: the fragment must stay well-formed so that the next WriteEndElement
            // closes ChartCategoryAxes.
            writer.WriteRaw(catCategory);
            writer.WriteEndElement();

            writer.WriteStartElement("ChartValueAxes");
            string valAxesCollect = @" 
                    <ChartAxis Name='Primary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Count Order</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>
                  <ChartAxis Name='Secondary'>
                    <Style>
                      <FontSize>8pt</FontSize>
                    </Style>
                    <ChartAxisTitle>
                      <Caption>Axis Title</Caption>
                      <Style>
                        <FontSize>8pt</FontSize>
                      </Style>
                    </ChartAxisTitle>
                    <ChartMajorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                        </Border>
                      </Style>
                    </ChartMajorGridLines>
                    <ChartMinorGridLines>
                      <Style>
                        <Border>
                          <Color>Gainsboro</Color>
                          <Style>Dotted</Style>
                        </Border>
                      </Style>
                    </ChartMinorGridLines>
                    <ChartMinorTickMarks>
                      <Length>0.5</Length>
                    </ChartMinorTickMarks>
                    <CrossAt>NaN</CrossAt>
                    <Location>Opposite</Location>
                    <Minimum>NaN</Minimum>
                    <Maximum>NaN</Maximum>
                    <ChartAxisScaleBreak>
                      <Style />
                    </ChartAxisScaleBreak>
                  </ChartAxis>";
            writer.WriteRaw(valAxesCollect);
            writer.WriteEndElement();
            writer.WriteStartElement("Style");
            writer.WriteElementString("BackgroundGradientType", "None");
            writer.WriteEndElement();
            // Closes ChartArea and ChartAreas, so the fragments below are children of Chart.
            writer.WriteEndElement();
            writer.WriteEndElement();

            string chartLegend = @"
            <ChartLegends>
              <ChartLegend Name='Default'>
                <Style>
                  <BackgroundGradientType>None</BackgroundGradientType>
                  <FontSize>8pt</FontSize>
                </Style>
                <Position>BottomLeft</Position>
                <DockOutsideChartArea>true</DockOutsideChartArea>
                <ChartLegendTitle>
                  <Caption />
                  <Style>
                    <FontSize>8pt</FontSize>
                    <FontWeight>Bold</FontWeight>
                    <TextAlign>Center</TextAlign>
                  </Style>
                </ChartLegendTitle>
                <HeaderSeparatorColor>Black</HeaderSeparatorColor>
                <ColumnSeparatorColor>Black</ColumnSeparatorColor>
              </ChartLegend>
            </ChartLegends>
            <ChartTitles>
              <ChartTitle Name='Default'>
                <Caption>Chart Title</Caption>
                <Style>
                  <BackgroundGradientType>None</BackgroundGradientType>
                  <FontWeight>Bold</FontWeight>
                  <TextAlign>General</TextAlign>
                  <VerticalAlign>Top</VerticalAlign>
                </Style>
              </ChartTitle>
            </ChartTitles>
            <Palette>BrightPastel</Palette>
            <ChartBorderSkin>
              <Style>
                <BackgroundColor>Gray</BackgroundColor>
                <BackgroundGradientType>None</BackgroundGradientType>
                <Color>White</Color>
              </Style>
            </ChartBorderSkin>";
            writer.WriteRaw(chartLegend);
            string chartDataset = @"
            <ChartNoDataMessage Name='NoDataMessage'>
              <Caption>No Data Available</Caption>
              <Style>
                <BackgroundGradientType>None</BackgroundGradientType>
                <TextAlign>General</TextAlign>
                <VerticalAlign>Top</VerticalAlign>
              </Style>
            </ChartNoDataMessage>
            <DataSetName>DataSet1</DataSetName>
            <Top>0.17583in</Top>
            <Height>6.82292in</Height>
            <Width>7.85292in</Width>
            <Style>
              <Border>
                <Color>LightGrey</Color>
                <Style>Solid</Style>
              </Border>
              <BackgroundColor>White</BackgroundColor>
              <BackgroundGradientType>None</BackgroundGradientType>
            </Style>";
            // This fragment has no Left element, and the body height and section width below are
            // derived from its Top, Height and Width.
            writer.WriteRaw(chartDataset);
            writer.WriteEndElement();
            writer.WriteEndElement();
            // This is 0.17583 + 6.82292 = 6.99875in, the chart's Top plus Height.
            writer.WriteElementString("Height", "6.99875in");
            writer.WriteElementString("Style", string.Empty);
            writer.WriteEndElement();
            // Equals the chart Width, because the chart has no Left offset.
            writer.WriteElementString("Width", "7.85292in");
            writer.WriteStartElement("Page");
            writer.WriteElementString("LeftMargin", "1in");
            writer.WriteElementString("RightMargin", "1in");
            writer.WriteElementString("TopMargin", "1in");
            writer.WriteElementString("BottomMargin", "1in");
            writer.WriteElementString("Style", null);
            writer.WriteEndElement();
            writer.WriteEndElement();
            writer.WriteEndElement();
            // Written raw, so the rd: prefix depends on the xmlns:rd declaration on Report.
            writer.WriteRaw(@"<rd:ReportUnitType>Inch</rd:ReportUnitType>");
            writer.WriteRaw(@"<rd:ReportID>" + Guid.NewGuid().ToString() + "</rd:ReportID>");
            writer.WriteEndElement();
            // Flushes without closing, leaving the stream to the caller; BuildToFile closes its
            // own file stream afterwards.
            writer.Flush();
#endregion
        }
        #endregion
    }
}
