/*
 * Runs the built SqlRunner program end to end under mono, each time in a fresh temporary folder
 * with its own file-based registry and optional config. Each test then checks the log, the exit
 * code, the database effects and the form posts recorded in the deliveries file. Run copies the
 * program, writes the registry values and config, and remembers how many deliveries were already
 * recorded so that it returns only the new ones. Database tests call ResetTable first, so the
 * asp_deploylabsoftware columns start known, then read them back through information_schema. The
 * last two tests call Common directly, with no process.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using EvmeriaIMUpdate_Common;
using Npgsql;
using Xunit;

namespace SqlRunner.Tests
{
    // Needs the stand-ins of stubs/up.sh: PostgreSQL with im1tpp, and the reporting service.
    public class SqlRunnerTests
    {
        /// <summary>
        /// The test output folder also holds the built program and its SqlRunner.xml, since Run
        /// copies every file from here and one test loads that config.
        /// </summary>
        static readonly string Program = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Stubs = FindStubs(Program);
        static readonly string DeliveriesFile = Path.Combine(Stubs, "deliveries.txt");
        /// <summary>
        /// Loaded once and copied for each run, so one test's edits never reach the next.
        /// </summary>
        static readonly XDocument SampleRegistry = XDocument.Load(Path.Combine(Stubs, "registry/LocalMachine/software/evmeria/imupdate/values.xml"));

        class RunResult
        {
            public int ExitCode;
            public string Log;
            public List<NameValueCollection> Deliveries;
        }

        static string FindStubs(string dir)
        {
            // Walks up the parent folders until one holds a stubs folder. TrimEnd('/') keeps
            // GetDirectoryName moving up a level instead of just stripping a trailing slash. Once
            // the root is passed, GetDirectoryName or Path.Combine throws, so a missing stubs
            // folder fails the class's static setup.
            return Directory.Exists(Path.Combine(dir, "stubs")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/')));
        }

        static void SetValue(XDocument registry, string name, string type, string value)
        {
            // Existing values of that name are removed first, so the file keeps one entry per
            // name; the tests write ClinSysID with type "int" because getClinSysID accepts only an
            // int.
            registry.Root.Elements().Where(v => (string)v.Attribute("name") == name).Remove();
            registry.Root.Add(new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value));
        }

        /// <summary>
        /// Starts the built program as the README does, hidden, from a folder of its own with this
        /// registry and config, and waits for it to end.
        /// </summary>
        static RunResult Run(Action<XDocument> registry = null, XDocument config = null, string arguments = "")
        {
            // A GUID folder per run keeps runs apart; Run does not delete it.
            string dir = Path.Combine(Path.GetTempPath(), "SqlRunnerRun-" + Guid.NewGuid().ToString("N"));
            string keyDir = Path.Combine(dir, "registry/LocalMachine/software/evmeria/imupdate");
            Directory.CreateDirectory(keyDir);
            foreach (string file in Directory.GetFiles(Program))
            {
                File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
            }
            // With no config, the SqlRunner.xml copied from the build output stays; a given config
            // overwrites it.
            config?.Save(Path.Combine(dir, "SqlRunner.xml"));
            XDocument values = new XDocument(SampleRegistry);
            registry?.Invoke(values);
            values.Save(Path.Combine(keyDir, "values.xml"));

            // The deliveries file is shared across runs, so its current line count marks where
            // this run's lines begin.
            int before = File.Exists(DeliveriesFile) ? File.ReadAllLines(DeliveriesFile).Length : 0;
            ProcessStartInfo start = new ProcessStartInfo("mono", Path.Combine(dir, "SqlRunner.exe") + " " + arguments) { UseShellExecute = false };
            // MONO_IOMAP=all lets mono resolve Windows-style paths case- and
            // separator-insensitively. MONO_REGISTRY_PATH points mono's file registry at this
            // run's folder, which is why values.xml sits under the lower-case
            // registry/LocalMachine/software path.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(dir, "registry");
            using (Process process = Process.Start(start))
            {
                // WaitForExit gives false after 150 seconds, so a run that waits for input fails
                // here instead of hanging the suite.
                Assert.True(process.WaitForExit(150000), "the program did not end by itself");
                // The program must have written EvmeriaIMUpdate.log beside itself; each new
                // delivery line is parsed as a query string into one NameValueCollection.
                return new RunResult
                {
                    ExitCode = process.ExitCode,
                    Log = File.ReadAllText(Path.Combine(dir, "EvmeriaIMUpdate.log")),
                    Deliveries = File.ReadAllLines(DeliveriesFile).Skip(before).Select(HttpUtility.ParseQueryString).ToList()
                };
            }
        }

        static NpgsqlConnection OpenIm1tpp()
        {
            // Always uses the sample registry's password, so a test that gives the program a wrong
            // one can still inspect the database.
            string password = SampleRegistry.Root.Elements().First(v => (string)v.Attribute("name") == "pgPassword").Value;
            NpgsqlConnection conn = new NpgsqlConnection("Host=localhost;Username=postgres;Database=im1tpp;Password=" + password);
            conn.Open();
            return conn;
        }

        static void ResetTable()
        {
            using (NpgsqlConnection conn = OpenIm1tpp())
            using (NpgsqlCommand cmd = new NpgsqlCommand(File.ReadAllText(Path.Combine(Stubs, "im1tpp.sql")), conn))
            {
                // The whole im1tpp.sql script runs as one command; the tests expect it to leave
                // nine columns of length 20 that are NOT NULL.
                cmd.ExecuteNonQuery();
            }
        }

        static List<string> Columns()
        {
            List<string> columns = new List<string>();
            using (NpgsqlConnection conn = OpenIm1tpp())
            using (NpgsqlCommand cmd = new NpgsqlCommand("SELECT column_name, character_maximum_length, is_nullable FROM information_schema.columns WHERE table_name = @table", conn))
            {
                cmd.Parameters.AddWithValue("table", "asp_deploylabsoftware");
                using (NpgsqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Each column becomes "name length nullable", for example "x 20 NO";
                        // GetInt32 throws on a null length, so every column must be a character
                        // type.
                        columns.Add(reader.GetString(0) + " " + reader.GetInt32(1) + " " + reader.GetString(2));
                    }
                }
            }
            return columns;
        }

        [Fact]
        public void HiddenRunEndsByItselfAndLeavesItsLog()
        {
            RunResult run = Run();

            Assert.Equal(0, run.ExitCode);
            Assert.Contains("Log started", run.Log);
            Assert.Contains("COMPLETE!: Overall result = SUCCESS", run.Log);
        }

        [Fact]
        public void RunLogsTheRegistrysFacts()
        {
            RunResult run = Run(registry =>
            {
                SetValue(registry, "NatCode", "string", "Z98765");
                SetValue(registry, "ClinSysID", "int", "23");
                SetValue(registry, "LMISessionName", "string", "Session 42");
            });

            Assert.Contains("NatCode: Z98765", run.Log);
            Assert.Contains("ClinSysID: 23", run.Log);
            Assert.Contains("ClinSysName: TPP", run.Log);
            Assert.Contains("LMISessionName: Session 42", run.Log);
            Assert.Contains("MachineName: " + Environment.MachineName, run.Log);
        }

        [Theory]
        [InlineData("19", "40 YES", true)]
        [InlineData("7", "20 NO", false)]
        public void TppColumnsAreWidenedOnlyOnATppMachine(string clinSysID, string expected, bool updated)
        {
            ResetTable();

            RunResult run = Run(registry => SetValue(registry, "ClinSysID", "int", clinSysID));

            List<string> columns = Columns();
            Assert.Equal(9, columns.Count);
            Assert.All(columns, column => Assert.EndsWith(" " + expected, column));
            Assert.Equal(updated, run.Log.Contains("SQL: SUCCESS update TPP field length"));
            Assert.Contains("COMPLETE!: Overall result = SUCCESS", run.Log);
        }

        [Fact]
        public void WrongPostgresPasswordFailsTheRun()
        {
            ResetTable();

            // Only the program's copy gets the wrong password, so Columns still reads the
            // unchanged table and finds lengths of 20.
            RunResult run = Run(registry => SetValue(registry, "pgPassword", "string", "wrong"));

            Assert.All(Columns(), column => Assert.EndsWith(" 20 NO", column));
            Assert.Contains("SQL: ***FAILED*** ERROR login to PostgreSQL", run.Log);
            Assert.Contains("SQL: ***FAILED*** ERROR update TPP field length", run.Log);
            Assert.Contains("COMPLETE!: Overall result = FAILED check log", run.Log);
        }

        [Fact]
        public void RunReportsOneDeliveryToTheService()
        {
            RunResult run = Run();

            // Exactly one delivery per run; A12345 and 19 are the sample registry's values.
            NameValueCollection delivery = Assert.Single(run.Deliveries);
            Assert.Equal("A12345", delivery["NatCode"]);
            Assert.Equal("19", delivery["ClinSysID"]);
            Assert.Equal("1.0.0.0 - SQL Runner", delivery["InstallerVersion"]);
            Assert.StartsWith("NatCode: A12345 | ", delivery["Message"]);
            Assert.EndsWith(" END.", delivery["Message"]);
            Assert.Equal("True", delivery["Result"]);
        }

        [Theory]
        [InlineData("", false)]
        [InlineData("/qateam", true)]
        public void QaVersionIsApprovedOnlyWithQateam(string arguments, bool approved)
        {
            XDocument config = XDocument.Load(Path.Combine(Program, "SqlRunner.xml"));
            // Marks the config's first Version as a QA release and adds a QA WebReference with the
            // same URL, so only the /qateam argument changes the outcome.
            config.Root.Element("Version").SetAttributeValue("release", "QA");
            config.Root.Add(new XElement("WebReference", new XAttribute("release", "QA"), config.Root.Element("WebReference").Value));

            RunResult run = Run(config: config, arguments: arguments);

            Assert.Equal(approved, run.Log.Contains("Version: version 1.0.0.0 approved for release QA"));
            Assert.Equal(!approved, run.Log.Contains("Version: ***FAILED*** ERROR version 1.0.0.0 is not approved"));
            // Not approved skips the database step but still reports, as FAILED.
            Assert.Equal(approved, run.Log.Contains("update TPP field length"));
            // An unapproved run still sends exactly one delivery, with Result "False".
            Assert.Equal(approved.ToString(), Assert.Single(run.Deliveries)["Result"]);
        }

        [Fact]
        public void FailedFirstStepIsMarkedAndListedInTheErrors()
        {
            // Removing NatCode makes the first logged step fail.
            RunResult run = Run(registry => registry.Root.Elements().Where(v => (string)v.Attribute("name") == "NatCode").Remove());

            // Splitting on Environment.NewLine assumes the program writes the same line ending as
            // the test process; lines[1] shows that NatCode is the first step logged after the
            // header.
            string[] lines = run.Log.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Contains("Log started", lines[0]);
            Assert.Contains("NatCode: ***FAILED*** ERROR NatCode not found", lines[1]);
            // If the error summary is missing, IndexOf gives -1 and Substring throws, which also
            // fails the test.
            string errors = run.Log.Substring(run.Log.IndexOf("ERRORS listed above are as follows"));
            Assert.Contains("NatCode: ***FAILED*** ERROR NatCode not found", errors);
            Assert.Equal("unknown", Assert.Single(run.Deliveries)["NatCode"]);
        }

        [Fact]
        public void UnreadableConfigGivesNoConfigAndAFailedEntry()
        {
            // Reads from the test's own base folder, where NoSuchConfig.xml does not exist.
            Tuple<XDocument, Common.LoggingObjCollection> config = Common.readXMLconfig("SqlRunner", "NoSuchConfig");

            Assert.Null(config.Item1);
            Assert.False(Assert.Single(config.Item2).Success);
            // The null config carries through: no approved release and no web reference, without
            // any exception.
            Assert.Equal("", Common.checkVersion("1.0.0.0", config.Item1, false).Item1);
            Assert.Null(Common.getWebReference(config.Item1, "").Item1);
        }

        [Fact]
        public void ServiceThatDoesNotAnswerTrueIsAFailedDelivery()
        {
            // Nothing is served at this path, so whether the server sends an error status or
            // another body, the call must give false with one failed entry.
            Tuple<bool, Common.LoggingObjCollection> delivery = Common.IMKeyDeliverySuccess("A12345", 19, "1.0.0.0 - SQL Runner", "test END.", true, "http://localhost:8731/NoSuchService");

            Assert.False(delivery.Item1);
            Assert.False(Assert.Single(delivery.Item2).Success);
        }
    }
}
