/*
 * Runs Olap_Manager.exe with an object key and a mode against repository objects built by Add. It
 * then reads back the catalog XML file written into the program's folder under
 * AnalysisServices/olap, plus the PartitionProcessLog, AppLog and ObjectAttributes rows. Olap
 * builds a measure group nested in a cube and a database, with a create job and a process job that
 * share one set of attributes. QualityGates builds a folder holding two tests. Repository is a
 * class fixture, so all tests share one database: each test makes fresh objects and reads only
 * through the keys Add returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace QualityGates.Tests
{
    // Olap_Manager (009): partition jobs on the Analysis Services stand-in (a catalog folder beside the
    // copied exe), the quality gates under a folder and their report.
    public class OlapManagerTests : IClassFixture<OlapManagerTests.Repository>
    {
        public sealed class Repository : IDisposable
        {
            public readonly SqlServerStandIn Db = SqlServerStandIn.Start();
            public void Dispose() => Db.Dispose();
        }

        readonly SqlServerStandIn db;
        public OlapManagerTests(Repository repository) { db = repository.Db; }

        /// <summary>
        /// The new key comes from SCOPE_IDENTITY. A parent above 0 links parent to child with a
        /// Containment dependency, while 0 leaves the object at the top level. Attributes are
        /// stored under EnvironmentKey -1.
        /// </summary>
        int Add(string name, string type, int parent, params (string, string)[] attributes)
        {
            int key = Convert.ToInt32(db.Scalar("INSERT INTO Objects (ObjectName, ObjectTypeName) VALUES (@n, @t); SELECT SCOPE_IDENTITY()", ("@n", name), ("@t", type)));
            if (parent > 0) db.Execute("INSERT INTO ObjectDependencies (SrcObjectKey, TgtObjectKey, DependencyType) VALUES (@p, @k, 'Containment')", ("@p", parent), ("@k", key));
            foreach (var a in attributes)
                db.Execute("INSERT INTO ObjectAttributes (ObjectKey, EnvironmentKey, ObjectAttrName, ObjectAttrValue) VALUES (@k, -1, @n, @v)", ("@k", key), ("@n", a.Item1), ("@v", a.Item2));
            return key;
        }

        ProgramResult Run(string folder, int key, string mode) => Programs.Run(folder, "Olap_Manager.exe", key.ToString(), mode);

        /// <summary>
        /// Unlike the database's own connection string, the one the program reads is prefixed with
        /// the SQLOLEDB provider.
        /// </summary>
        string Prepare() => Programs.Prepare("Olap_Manager", new Dictionary<string, string> { ["RepConnectionString"] = "Provider=SQLOLEDB;" + db.ConnectionString });

        const string Xmla = "http://schemas.microsoft.com/analysisservices/2003/engine";

        // A measure group (in cube Sales of OLAP database SalesDB) with a Create Partitions and a Process
        // Partitions job over a parameters query of three months, and the stand-in's catalog holding the
        // measure group's template partition and `existing`.
        (string folder, int mg, int create, int process) Olap(string existing = "", bool overwriteAndClear = false)
        {
            // "Data Source=olap" matches the catalog subfolder "olap" written below.
            int olap = Add("OLAP", "Connection", 0, ("Connection String", "Data Source=olap"));
            int dw = Add("DW", "Connection", 0, ("Connection String", "Provider=SQLOLEDB;" + db.ConnectionString));
            // Nesting gives SalesDB ⊃ Sales ⊃ Fact Sales, and the names match the IDs in the
            // catalog file.
            int mg = Add("Fact Sales", "Measure Group", Add("Sales", "Cube", Add("SalesDB", "Olap Database", 0)));
            // The parameters query yields three rows (2014, '01'), (2014, '02') and (2014, '03'),
            // one per partition. The XMLA templates carry the placeholders {XmlaDetails},
            // {DatabaseID}, {CubeID}, {MeasureGroupID} and {PartitionID}.
            string value = new XElement("Job",
                new XElement("ParametersQuery", "SELECT 2014 AS Y, '01' AS M UNION ALL SELECT 2014, '02' UNION ALL SELECT 2014, '03'"),
                new XElement("XmlaHeader", "<Batch xmlns=\"" + Xmla + "\"><Parallel>{XmlaDetails}</Parallel></Batch>"),
                new XElement("XmlaDetails", "<Process><Object><DatabaseID>{DatabaseID}</DatabaseID><CubeID>{CubeID}</CubeID><MeasureGroupID>{MeasureGroupID}</MeasureGroupID><PartitionID>{PartitionID}</PartitionID></Object><Type>ProcessFull</Type></Process>")).ToString();
            // bool.ToString gives "True" or "False", so one flag sets both AllowOverwrite and
            // ClearPartitions.
            var job = new[] { ("JobEnabled", "True"), ("PartitionPrefix", "Sales_"), ("ParametersDataSource", dw.ToString()), ("OlapDatasourceKey", olap.ToString()), ("value", value),
                ("PartitionSourceQueryTemplate", "SELECT * FROM FactSales WHERE Y = {Y} AND M = '{M}'"), ("SourceMolapPartition", "Sales_Template"), ("DataSourceID", "DW"),
                ("Slice", "[Date].[Month].&[{Y}{M}]"), ("AllowOverwrite", overwriteAndClear.ToString()), ("ClearPartitions", overwriteAndClear.ToString()) };
            int create = Add("Create", "Create Partitions", mg, job);
            int process = Add("Process", "Process Partitions", mg, job);
            string folder = Prepare();
            Directory.CreateDirectory(Path.Combine(folder, "AnalysisServices", "olap"));
            // The template partition's query returns no rows; `existing` is spliced in after it as
            // raw Partition elements.
            File.WriteAllText(Path.Combine(folder, "AnalysisServices", "olap", "SalesDB.xml"),
                "<Database ID=\"SalesDB\" Name=\"SalesDB\"><DataSources><DataSource ID=\"DW\" Name=\"DW\" /></DataSources><Cubes><Cube ID=\"Sales\" Name=\"Sales\"><MeasureGroups>"
                + "<MeasureGroup ID=\"Fact Sales\" Name=\"Fact Sales\"><Partitions>" + Partition("Sales_Template", "SELECT * FROM FactSales WHERE 1 = 0") + existing
                + "</Partitions></MeasureGroup></MeasureGroups></Cube></Cubes></Database>");
            return (folder, mg, create, process);
        }

        /// <summary>
        /// The query is placed into the attribute without escaping, so only queries free of quotes
        /// and '&lt;' fit.
        /// </summary>
        static string Partition(string name, string query) =>
            "<Partition ID=\"" + name + "\" Name=\"" + name + "\"><Source><QueryBinding DataSourceID=\"DW\" QueryDefinition=\"" + query + "\" /></Source></Partition>";

        // The catalog's partitions as they are now: name -> element.
        static Dictionary<string, XElement> Partitions(string folder) =>
            XElement.Load(Path.Combine(folder, "AnalysisServices", "olap", "SalesDB.xml")).Descendants("Partition").ToDictionary(p => (string)p.Attribute("Name"));

        /// <summary>
        /// Single() requires exactly one QueryBinding per partition.
        /// </summary>
        static string Query(XElement partition) => (string)partition.Descendants("QueryBinding").Single().Attribute("QueryDefinition");

        [Fact]
        public void CreateOnlyMakesThePartitionsAndProcessPartitionsProcessesThem()
        {
            var (folder, mg, create, process) = Olap();
            Assert.Equal(0, Run(folder, mg, "CreateOnly").ExitCode);
            var partitions = Partitions(folder);
            Assert.Equal(new[] { "Sales_2014_01", "Sales_2014_02", "Sales_2014_03", "Sales_Template" }, partitions.Keys.OrderBy(k => k));
            // The partition name is the prefix, then Y, "_" and M. The template's {Y} and {M}
            // become 2014 and 02 in the query, and 201402 in the slice.
            Assert.Equal("SELECT * FROM FactSales WHERE Y = 2014 AND M = '02'", Query(partitions["Sales_2014_02"]));
            Assert.Equal("[Date].[Month].&[201402]", (string)partitions["Sales_2014_02"].Attribute("Slice"));
            Assert.DoesNotContain(partitions.Values, p => (string)p.Attribute("State") == "Processed");

            Assert.Equal(0, Run(folder, mg, "ProcessPartitions").ExitCode);
            partitions = Partitions(folder);
            Assert.Equal(4, partitions.Count);
            Assert.All(new[] { "Sales_2014_01", "Sales_2014_02", "Sales_2014_03" }, n => Assert.Equal("Processed", (string)partitions[n].Attribute("State")));
            Assert.NotEqual("Processed", (string)partitions["Sales_Template"].Attribute("State"));
            var runs = db.Query("SELECT ObjectKey, EventStatus, NewPartitions, IgnoredPartitions, ProcessedPartitions FROM PartitionProcessLog WHERE ObjectKey IN (@c, @p)",
                ("@c", create), ("@p", process)).Rows.Cast<System.Data.DataRow>().Select(r => string.Join(",", r.ItemArray)).OrderBy(r => r);
            // Three log rows in all: the create job once with 3 new partitions and once with 0 new
            // and 3 ignored as already present. The process job appears once with 3 processed and
            // empty new and ignored counts, which join as empty fields.
            Assert.Equal(new[] { create + ",Succeeded,0,3,0", create + ",Succeeded,3,0,0", process + ",Succeeded,,,3" }.OrderBy(r => r), runs);
            // In LIKE, '_' matches any one character, so the pattern covers all three months; six
            // rows are logged across them for the process job.
            Assert.Equal(6, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM AppLog WHERE Username = 'Process Application' AND ObjectKey = @p AND EventDescription LIKE @d", ("@p", process), ("@d", "%|Sales_2014_0_|%"))));
        }

        [Fact]
        public void ModesGateTheJobsAndAKeyWithoutJobsFails()
        {
            var (folder, mg, _, _) = Olap();
            // A key with no jobs under it exits with 1 and logs exactly one 'Jobs were not found'
            // row.
            Assert.Equal(1, Run(folder, 987654, "CreatePartitions").ExitCode);
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM AppLog WHERE ObjectKey = 987654 AND EventDescription = 'Jobs were not found'")));

            // ProcessOnly on the measure group creates nothing: the catalog still holds only the
            // template.
            Assert.Equal(0, Run(folder, mg, "ProcessOnly").ExitCode);
            Assert.Equal(new[] { "Sales_Template" }, Partitions(folder).Keys);
        }

        [Fact]
        public void AllowOverwriteRebindsAndClearPartitionsRemovesTheStaleOnes()
        {
            // Sales_2014_01 falls inside the parameters range and Sales_2013_12 outside it; both
            // start with the query "old". Overwrite and clear are on.
            var (folder, _, create, _) = Olap(Partition("Sales_2014_01", "old") + Partition("Sales_2013_12", "old"), true);
            Assert.Equal(0, Run(folder, create, "CreateOnly").ExitCode);
            var partitions = Partitions(folder);
            Assert.Equal(new[] { "Sales_2014_01", "Sales_2014_02", "Sales_2014_03", "Sales_Template" }, partitions.Keys.OrderBy(k => k));
            Assert.Equal("SELECT * FROM FactSales WHERE Y = 2014 AND M = '01'", Query(partitions["Sales_2014_01"]));
            // Two partitions are new (02 and 03) and one (01) is overwritten; the stale 2013_12 is
            // gone, as the key check above shows.
            Assert.Equal("2,1", string.Join(",", db.Query("SELECT NewPartitions, OverwrittenPartitions FROM PartitionProcessLog WHERE ObjectKey = @c", ("@c", create)).Rows[0].ItemArray));
        }

        // A job whose value holds no settings fails on its own, without the settings of the job
        // before it; a job that fails in Analysis Services fails the run too.
        [Fact]
        public void AFailingJobFailsTheRunAndLeavesNothingToTheNextJob()
        {
            var (folder, mg, create, _) = Olap();
            // Other copies the connections of the create job, but its value "<Job />" holds no
            // settings.
            int other = Add("Other", "Create Partitions", mg, ("JobEnabled", "True"), ("PartitionPrefix", "Other_"), ("ParametersDataSource", db.Attribute(create, "ParametersDataSource")),
                ("OlapDatasourceKey", db.Attribute(create, "OlapDatasourceKey")), ("SourceMolapPartition", "Sales_Template"), ("value", "<Job />"));
            // The run exits with 1, yet the create job's three partitions are still made and no
            // Other_ partition appears.
            Assert.Equal(1, Run(folder, mg, "CreateOnly").ExitCode);
            Assert.Equal(new[] { "Sales_2014_01", "Sales_2014_02", "Sales_2014_03", "Sales_Template" }, Partitions(folder).Keys.OrderBy(k => k));

            // Other now gets the create job's settings, but its SourceMolapPartition is set to
            // 'Missing', a template absent from the catalog.
            db.Execute("UPDATE ObjectAttributes SET ObjectAttrValue = CASE ObjectAttrName WHEN 'value' THEN @v ELSE 'Missing' END WHERE ObjectKey = @o AND ObjectAttrName IN ('value', 'SourceMolapPartition')",
                ("@v", db.Attribute(create, "value")), ("@o", other));
            Assert.Equal(1, Run(folder, other, "CreateOnly").ExitCode);
        }

        // A folder with a test whose query returns two rows and one whose query returns none, both
        // failing when the rows are Greater than 0.
        (string folder, int key, int rows, int none) QualityGates()
        {
            // mycheckbox "on" with only dataset A makes a single-source test; it fails when its
            // row count is Greater than 0.
            Func<string, string> test = query => new XElement("Test", new XElement("mycheckbox", "on"), new XElement("QG_ConnectionString_DatasetA", db.ConnectionString),
                new XElement("QG_GeneratedQuery_DatasetA", query), new XElement("failWhen", "Greater"), new XElement("failThan", "0")).ToString();
            int key = Add("Gates", "QualityGates Folder", 0);
            // Two rows against the limit 0 fails this test; the other's empty result passes.
            int rows = Add("Two rows", "Duplicate Key", key, ("value", test("SELECT 1 AS K UNION ALL SELECT 1")));
            int none = Add("No rows", "Referential Integrity", key, ("value", test("SELECT 1 AS K WHERE 1 = 0")));
            return (Prepare(), key, rows, none);
        }

        [Fact]
        public void ApplicationRunsTheTestsAndReporterPrintsThem()
        {
            var (folder, key, rows, none) = QualityGates();
            // A failed test does not fail the run: the exit code is still 0.
            Assert.Equal(0, Run(folder, key, "Application").ExitCode);
            Assert.Equal(new[] { "1", "2", "0", "0" }, new[] { db.Attribute(rows, "TestFailed"), db.Attribute(rows, "SourceA_RowCount"), db.Attribute(none, "TestFailed"), db.Attribute(none, "SourceA_RowCount") });
            Assert.Contains("The test failed!", db.Attribute(rows, "ResultMessage"));
            Assert.NotNull(db.Attribute(none, "SourceA_Duration"));

            // The report has one line per test: name | type | TestFailed = n | message.
            string report = Run(folder, key, "Reporter").Output;
            Assert.Contains("Two rows | Duplicate Key | TestFailed = 1 | <font size=2px>The test failed!", report);
            Assert.Contains("No rows | Referential Integrity | TestFailed = 0 | <font size=2px>Test finished Successfully!", report);
        }

        // A two-source test (no checkbox) is judged by the rows of its compare.
        [Fact]
        public void ARowByRowTestJudgesTheComparedRows()
        {
            int key = Add("Compare", "QualityGates Folder", 0);
            // With no checkbox, dataset A (K = 1) and dataset B (K = 2) are compared. Their
            // differing rows exceed 0, so the test fails, while the run still exits with 0.
            int test = Add("A and B", "Row By Row", key, ("value", new XElement("Test", new XElement("QG_ConnectionString_DatasetA", db.ConnectionString), new XElement("QG_GeneratedQuery_DatasetA", "SELECT 1 AS K"),
                new XElement("QG_ConnectionString_DatasetB", db.ConnectionString), new XElement("QG_GeneratedQuery_DatasetB", "SELECT 2 AS K"), new XElement("failWhen", "Greater"), new XElement("failThan", "0")).ToString()));
            Assert.Equal(0, Run(Prepare(), key, "Application").ExitCode);
            Assert.Equal("1", db.Attribute(test, "TestFailed"));
        }

        [Fact]
        public void ATestTypeRunsOnlyTheTestsOfThatType()
        {
            var (folder, key, rows, none) = QualityGates();
            // Passing a test type name as the mode runs only that type, so the other test's
            // TestFailed is never written and reads null.
            Assert.Equal(0, Run(folder, key, "Duplicate Key").ExitCode);
            Assert.Equal("1", db.Attribute(rows, "TestFailed"));
            Assert.Null(db.Attribute(none, "TestFailed"));
        }
    }
}
