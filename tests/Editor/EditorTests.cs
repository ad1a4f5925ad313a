/*
 * Runs the data model editor as a separate Mono process under an X display and checks the lines a
 * driver plug-in writes to a log. EditorLayout, an xUnit class fixture, makes one copy of the
 * editor for the test class and compiles the driver into it from a text source. It also owns the
 * display. Each EditorTests instance gets its own HOME folder, so settings and SQLite files of one
 * test stay out of another. A test names a driver scenario and passes extra values through Run as
 * EDT_ environment variables, then compares the logged lines.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;

namespace BackEnd.Tests.Editor
{
    /// <summary>
    /// Lays out a copy of the editor's build output in a scratch folder, with the test's driver plug-in compiled into
    /// connectiondlgs/, and gives it an X display (a private Xvfb when DISPLAY is not set).
    /// </summary>
    public class EditorLayout : IDisposable
    {
        /// <summary>
        /// The Guid makes the folder new for each fixture, which Copy needs because File.Copy does
        /// not overwrite.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "eq-editor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept when set; otherwise the constructor replaces it with the display of the Xvfb it
        /// starts.
        /// </summary>
        public readonly string Display = Environment.GetEnvironmentVariable("DISPLAY");
        /// <summary>
        /// Null when an outer display is used; Dispose stops only an Xvfb this fixture started.
        /// </summary>
        private readonly Process xvfb;

        public EditorLayout()
        {
            // Removing a trailing slash makes GetDirectoryName return the parent: for
            // .../bin/Debug/net48/ the configuration read is Debug.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
            string config = Path.GetFileName(Path.GetDirectoryName(baseDir));
            // Four levels up from the test output to the editor project's output for the same
            // configuration and net48.
            string editorOut = Path.GetFullPath(Path.Combine(baseDir, "../../../../DataModelEditorApp/bin", config, "net48"));
            Copy(editorOut, Folder);
            string dlgs = Directory.CreateDirectory(Path.Combine(Folder, "connectiondlgs")).FullName;
            // References the libraries and the exe in the copy, so the driver binds to the same
            // assemblies the editor loads.
            CompilerParameters options = new CompilerParameters(new[] { "System.dll", "System.Core.dll", "System.Data.dll", "System.Windows.Forms.dll",
                Path.Combine(Folder, "Korzh.EasyQuery.dll"), Path.Combine(Folder, "Korzh.EasyQuery.Db.dll"),
                Path.Combine(Folder, "Korzh.EasyQuery.WinControls.dll"), Path.Combine(Folder, "DataModelEditorApp.exe") },
                Path.Combine(dlgs, "EditorTestDriver.dll"));
            CompilerResults built = new CSharpCodeProvider().CompileAssemblyFromSource(options, File.ReadAllText(Path.Combine(baseDir, "data/Editor/EditorDriver.cs.txt")));
            // The message joins every compiler error, one per line.
            Assert.False(built.Errors.HasErrors, string.Join("\n", built.Errors.Cast<CompilerError>()));
            if (string.IsNullOrEmpty(Display))
            {
                // -displayfd 1 makes Xvfb pick a free display number and print it on standard
                // output, which the next line reads; -nolisten tcp keeps it local.
                xvfb = Process.Start(new ProcessStartInfo("Xvfb", "-displayfd 1 -screen 0 1024x768x24 -nolisten tcp") { UseShellExecute = false, RedirectStandardOutput = true });
                Display = ":" + xvfb.StandardOutput.ReadLine().Trim();
            }
        }

        /// <summary>
        /// Copies the whole tree recursively; the target's subfolders are created on the way down.
        /// </summary>
        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(from))
                Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
        }

        /// <summary>Runs the editor with the arguments and the driver's scenario; returns the lines the driver wrote.</summary>
        public List<string> Run(string home, string scenario, IDictionary<string, string> env, params string[] args)
        {
            // The log sits in the test's home and is named after the scenario, so runs of one
            // scenario in one test write to the same file.
            string output = Path.Combine(home, "driver-" + scenario + ".log");
            // Each argument is put in quotes; --debug lets Mono show source lines in stack traces.
            ProcessStartInfo info = new ProcessStartInfo("mono", "--debug \"" + Path.Combine(Folder, "DataModelEditorApp.exe") + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            { UseShellExecute = false, RedirectStandardError = true };
            info.EnvironmentVariables["DISPLAY"] = Display;
            info.EnvironmentVariables["HOME"] = home;
            // Without XDG_CONFIG_HOME, settings fall back to HOME/.config, the path the settings
            // test reads.
            info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
            info.EnvironmentVariables["EDT_SCENARIO"] = scenario;
            info.EnvironmentVariables["EDT_OUT"] = output;
            // Applied after the defaults, so the caller's values win.
            foreach (var pair in env)
                info.EnvironmentVariables[pair.Key] = pair.Value;
            using (Process editor = Process.Start(info))
            {
                // Standard error is read asynchronously before waiting, so a full pipe cannot
                // stall the editor.
                var errors = editor.StandardError.ReadToEndAsync();
                // the driver gives up after 150 s; this only catches an editor that hangs before the driver starts
                if (!editor.WaitForExit(180000))
                    editor.Kill();
                // The failure message adds standard error, if it arrives within 5 s, and the
                // driver's log.
                Assert.True(editor.HasExited && editor.ExitCode == 0, "editor failed: " + (errors.Wait(5000) ? errors.Result : "") + (File.Exists(output) ? File.ReadAllText(output) : ""));
            }
            // A run whose driver wrote nothing gives an empty list.
            return File.Exists(output) ? File.ReadAllLines(output).ToList() : new List<string>();
        }

        public void Dispose()
        {
            if (xvfb != null)
            {
                // Waits for the exit so the display is gone before the fixture ends.
                xvfb.Kill();
                xvfb.WaitForExit();
            }
            Directory.Delete(Folder, true);
        }
    }

    public class EditorTests : IClassFixture<EditorLayout>, IDisposable
    {
        private readonly EditorLayout layout;
        /// <summary>
        /// One folder for each test instance, deleted in Dispose.
        /// </summary>
        private readonly string home = Path.Combine(Path.GetTempPath(), "eq-editor-home-" + Guid.NewGuid().ToString("N"));
        private readonly string modelFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data/Editor/shop.xml");

        public EditorTests(EditorLayout layout)
        {
            this.layout = layout;
            Directory.CreateDirectory(home);
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        /// <summary>An SQLite file with Customers, Orders (linked by CustomerID) and Products; the env the wizard scenarios read.</summary>
        private Dictionary<string, string> Database()
        {
            string file = Path.Combine(home, "shop.db");
            using (var conn = new SQLiteConnection("Data Source=" + file))
            {
                conn.Open();
                // Orders references Customers by CustomerID, which the wizard turns into the link
                // Customers-Orders.
                new SQLiteCommand(@"CREATE TABLE Customers (CustomerID int PRIMARY KEY, CompanyName varchar(40));
                    CREATE TABLE Orders (OrderID int PRIMARY KEY, CustomerID int REFERENCES Customers (CustomerID), OrderDate date);
                    CREATE TABLE Products (ProductID int PRIMARY KEY, ProductName varchar(40));", conn).ExecuteNonQuery();
            }
            // EDT_GATE picks the database gate and EDT_DB holds the connection string for the new
            // file.
            return new Dictionary<string, string> { { "EDT_GATE", "SQLite" }, { "EDT_DB", "Data Source=" + file } };
        }

        private List<string> Run(string scenario, IDictionary<string, string> env, params string[] args)
        {
            // A null env becomes an empty dictionary, so layout.Run can always enumerate it.
            return layout.Run(home, scenario, env ?? new Dictionary<string, string>(), args);
        }

        [Fact]
        public void ModelFileArgumentShowsItsEntities()
        {
            List<string> seen = Run("open", null, modelFile);
            Assert.Equal("title Data Model Editor - shop.xml", seen[0]);
            Assert.Equal("tree Customers(Customer ID;Company name);Orders(Order ID;Customer ID;Order date)", seen[1]);
        }

        [Fact]
        public void MissingModelFileShowsMessageAndOpensEmpty()
        {
            string missing = Path.Combine(home, "nothing.xml");
            List<string> seen = Run("missing", null, missing);
            Assert.StartsWith("message Can't load the model from " + missing, seen[0]);
            Assert.Equal("tree ", seen[1]);
        }

        [Fact]
        public void PanelFilterNarrowsTreeAndCheckingEntityChecksAttributes()
        {
            // The filter "date" leaves only Orders with its Order date attribute; the second line
            // checks that checking Customers checks both of its attributes.
            List<string> seen = Run("panel", new Dictionary<string, string> { { "EDT_FILTER", "date" } }, modelFile);
            Assert.Equal("filtered Orders(Order date)", seen[0]);
            Assert.Equal("checked Customers:Customer ID,Company name", seen[1]);
        }

        [Fact]
        public void CheckedEntityWithoutAttributeNodesKeepsTheFilterWorking()
        {
            Assert.Equal(new[] { "tree Customers;Orders(Order ID;Customer ID;Order date)" }, Run("emptyentity", null, modelFile));
        }

        [Fact]
        public void NewModelWizardFillsModelThatSaveAsWritesAndOpenLoads()
        {
            Dictionary<string, string> env = Database();
            string saved = Path.Combine(home, "new.xml");
            // The wizard selects two of the three tables, leaving Products out, then saves to
            // new.xml and opens it again.
            env["EDT_TABLES"] = "Customers,Orders";
            env["EDT_SAVE"] = saved;
            List<string> seen = Run("wizard", env, "-new");
            Assert.Equal(new[] {
                "tables Customers,Orders,Products",
                "filled Data Model Editor | Customers(CustomerID;CompanyName);Orders(OrderID;CustomerID;OrderDate)",
                "filled links Customers-Orders",
                "filled gate Korzh.EasyQuery.DbGates.SQLiteGate | " + env["EDT_DB"],
                "opened Data Model Editor - new.xml | Customers(CustomerID;CompanyName);Orders(OrderID;CustomerID;OrderDate)",
                "opened links Customers-Orders",
                "opened gate Korzh.EasyQuery.DbGates.SQLiteGate | " + env["EDT_DB"] }, seen);
        }

        [Fact]
        public void GatesInDbgatesAreRegisteredAndConnectionDialogIsAttachedAndUsed()
        {
            Dictionary<string, string> env = Database();
            env["EDT_DLG_GATE"] = "SQLite";
            // No model file argument; the driver checks the gates and the SQLite connection
            // dialog.
            List<string> seen = Run("plugins", env);
            Assert.Equal("gates MySQL,NpgSql (PostgreSQL),Oracle (ODP.NET),Oracle Client (obsolete),SQLite,Sql Server CE", seen[0]);
            Assert.Equal(new[] { "attached SQLite", "rundialog SQLite", "tables Customers,Orders,Products" }, seen.Skip(1).Take(3));
        }

        /// <summary>A file in connectiondlgs/ that is no assembly is reported, and the editor still starts.</summary>
        [Fact]
        public void UnloadableConnectionDialogFileIsReported()
        {
            // the driver, under the built-in dialogs' name beside the exe, is loaded before connectiondlgs/
            string driver = Path.Combine(layout.Folder, "connectiondlgs", "EditorTestDriver.dll");
            string builtIn = Path.Combine(layout.Folder, "Korzh.EasyQuery.ConnectionDialogs.dll");
            string junk = Path.Combine(layout.Folder, "connectiondlgs", "junk.dll");
            // Moving instead of copying leaves connectiondlgs/ holding only junk.dll.
            File.Move(driver, builtIn);
            File.WriteAllText(junk, "no assembly");
            try
            {
                List<string> seen = Run("missing", null);
                Assert.StartsWith("message ", seen[0]);
                Assert.Equal("tree ", seen[1]);
            }
            finally
            {
                // Restores the driver, so later tests with the same fixture find it in
                // connectiondlgs/.
                File.Delete(junk);
                File.Move(builtIn, driver);
            }
        }

        [Fact]
        public void LoginPromptPassesUserAndPasswordToGate()
        {
            // The SQLite database from Database() is used; the driver logs the user and password
            // the gate received.
            List<string> seen = Run("login", Database(), "-new");
            Assert.Equal(new[] { "tables Customers,Orders,Products", "login editor/secret" }, seen);
        }

        /// <summary>Open proposes the last file's name only where the work folder holds it.</summary>
        [Fact]
        public void WorkFolderAndLastFileAreRememberedForTheNextRun()
        {
            Run("settings", new Dictionary<string, string> { { "EDT_RUN", "1" } }, modelFile);
            // Both runs log to driver-settings.log in the same home, and only the EDT_RUN 2 runs
            // write lines: one initialdir and one filename each.
            Run("settings", new Dictionary<string, string> { { "EDT_RUN", "2" } });

            string folder = Directory.CreateDirectory(Path.Combine(home, "models")).FullName;
            File.Copy(modelFile, Path.Combine(folder, "shop.xml"));
            // The model file is given by name only, relative to the -workdir folder, which holds
            // its copy.
            Run("settings", new Dictionary<string, string> { { "EDT_RUN", "1" } }, "-workdir:" + folder, "shop.xml");
            Assert.Contains("WorkFolder=" + folder, File.ReadAllLines(Path.Combine(home, ".config/KorzhDataModelEditor/settings.ini")));
            List<string> seen = Run("settings", new Dictionary<string, string> { { "EDT_RUN", "2" } });
            // the driver's log holds both second runs
            Assert.Equal(new[] { "initialdir ", "filename ", "initialdir " + folder, "filename shop.xml" }, seen);
        }
    }
}
