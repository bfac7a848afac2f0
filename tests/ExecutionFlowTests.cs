using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace QualityGates.Tests
{
    // ExecutionFlowExe.exe <flowObjectKey> on flows stored in the repository of the SQL Server stand-in:
    // query shapes reach it through the OLE DB stand-in (SQLOLEDB), test shapes run DatasetCompare.exe.
    public class ExecutionFlowTests : IClassFixture<ExecutionFlowTests.Repository>
    {
        // The repository with a table of two rows and a data source whose connection string reaches it.
        public sealed class Repository : IDisposable
        {
            public readonly SqlServerStandIn Db = SqlServerStandIn.Start();
            public readonly int DataSource;

            public Repository()
            {
                Db.Execute("CREATE TABLE FlowRows (n int); INSERT INTO FlowRows VALUES (1); INSERT INTO FlowRows VALUES (2)");
                DataSource = NewObject(Db, "Data Source");
                SetAttribute(Db, DataSource, "Connection String", "Provider=SQLOLEDB;" + Db.ConnectionString);
            }

            public void Dispose() => Db.Dispose();
        }

        readonly SqlServerStandIn db;
        readonly int dataSource;
        string folder;

        public ExecutionFlowTests(Repository repository)
        {
            db = repository.Db;
            dataSource = repository.DataSource;
            folder = Programs.Prepare("ExecutionFlowExe", new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString });
        }

        static int NewObject(SqlServerStandIn db, string type) =>
            Convert.ToInt32(db.Scalar("INSERT INTO Objects (ObjectName, ObjectTypeName) VALUES (@type, @type); SELECT SCOPE_IDENTITY()", ("@type", type)));

        static void SetAttribute(SqlServerStandIn db, int key, string name, string value) =>
            db.Execute("exec [SP_App_SetObject_Attribute] @key, @name, @value", ("@key", key), ("@name", name), ("@value", value));

        static string Link(string id) => "{\"items\":[{\"name\":\"" + id + "\"}]}";

        // A shape: a test shape when it names a test, else a query shape on the data source.
        XElement Shape(string id, string query, string failWhen, int rows, string onSuccess = "", string onFailure = "", string onCompletion = "", int test = 0) =>
            new XElement("XML_Serializer_Tag",
                new XElement("id", id), new XElement("shapeType", test == 0 ? "queryShape" : "testShape"), new XElement("fillColor", "white"),
                new XElement("testToExecute", test), new XElement("queryToExecute", query), new XElement("queryDataSourceID", dataSource),
                new XElement("failWhenCombo", failWhen), new XElement("failWhenNumOfRowsGraterLowerEqual", rows),
                new XElement("shapeToExecuteOnSuccess", onSuccess), new XElement("shapeIDToExecuteOnFailure", onFailure),
                new XElement("shapeToExecuteOnCompletion", onCompletion), new XElement("External_P1", ""), new XElement("External_P2", ""));

        // Stores the flow, runs it and returns its shapes' colours as saved back on the flow.
        Dictionary<string, string> RunFlow(int key, out ProgramResult result, params XElement[] shapes)
        {
            SetAttribute(db, key, "value", new XElement("array", shapes).ToString());
            result = Programs.Run(folder, "ExecutionFlowExe.exe", key.ToString());
            return Colours(key);
        }

        Dictionary<string, string> Colours(int key) =>
            XElement.Parse(db.Attribute(key, "value")).Elements().ToDictionary(s => s.Element("id").Value, s => s.Element("fillColor").Value);

        const string TwoRows = "SELECT n FROM FlowRows";

        [Fact]
        public void PassingStartShapeRunsItsSuccessAndCompletionShapes()
        {
            // Each shape's query adds its id to FlowRuns. D follows both start shapes A and E on completion,
            // so it runs once, after both. The stored flow runs a second time from the colours the first saved.
            db.Execute("CREATE TABLE FlowRuns (n int IDENTITY(1,1), id varchar(10))");
            Func<string, string> ran = id => "INSERT INTO FlowRuns (id) VALUES ('" + id + "'); " + TwoRows;
            int key = NewObject(db, "Execution Flow");
            var colours = RunFlow(key, out var result,
                Shape("A", ran("A"), "Greater", 2, Link("B"), Link("C"), Link("D")), Shape("B", ran("B"), "Lower", 1),
                Shape("C", ran("C"), "Greater", 5), Shape("D", ran("D"), "Equal", 5), Shape("E", ran("E"), "Greater", 2, onCompletion: Link("D")));
            var second = Programs.Run(folder, "ExecutionFlowExe.exe", key.ToString());

            Assert.Equal(new[] { "green", "green", "white", "green", "green" }, new[] { "A", "B", "C", "D", "E" }.Select(id => colours[id]));
            Assert.Equal(colours, Colours(key));
            Assert.Equal("ABEDABED", string.Concat(db.Query("SELECT id FROM FlowRuns ORDER BY n").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            Assert.Equal("0", db.Attribute(key, "TestFailed"));
            Assert.Equal("0", db.Scalar("SELECT TestFailed FROM QualityGatesLog WHERE ObjectKey = @key", ("@key", key)));
            Assert.Equal(new[] { 0, 0 }, new[] { result.ExitCode, second.ExitCode });
        }

        [Fact]
        public void FailingStartShapeRunsItsFailureShapeAndAFailingQueryIsLogged()
        {
            // C's query fails: it is logged and C fails (its error row is no result row), and the completion
            // link runs D, which fails on Equal. E names no data source, so it fails too and B, its success shape, doesn't run.
            int key = NewObject(db, "Execution Flow");
            var noDataSource = Shape("E", TwoRows, "Greater", 5, Link("B"));
            noDataSource.SetElementValue("queryDataSourceID", "");
            var colours = RunFlow(key, out var result,
                Shape("A", TwoRows, "Greater", 1, Link("B"), Link("C"), Link("D")), Shape("B", TwoRows, "Lower", 1),
                Shape("C", "SELECT n FROM NoSuchTable", "Greater", 5), Shape("D", TwoRows, "Equal", 2), noDataSource);

            Assert.Equal(new[] { "red", "white", "red", "red", "red" }, new[] { "A", "B", "C", "D", "E" }.Select(id => colours[id]));
            Assert.Equal("1", db.Attribute(key, "TestFailed"));
            Assert.Equal(1, result.ExitCode);
            Assert.NotNull(db.Scalar("SELECT EventDescription FROM AppLog WHERE ObjectKey = @key AND EventDescription LIKE 'Custom Query Have Error%'", ("@key", key)));
        }

        [Fact]
        public void TestShapeRunsTheDatasetCompareBatchRunAndFollowsItsResult()
        {
            // The test compares two equal datasets, so its batch run sets its TestFailed to 0.
            int test = NewObject(db, "Compare Tables");
            SetAttribute(db, test, "value", "<NewDataSet><Table1><QG_ConnectionObjectKey_DatasetA>" + dataSource + "</QG_ConnectionObjectKey_DatasetA>"
                + "<QG_ConnectionObjectKey_DatasetB>" + dataSource + "</QG_ConnectionObjectKey_DatasetB><QG_GeneratedQuery_DatasetA>" + TwoRows + "</QG_GeneratedQuery_DatasetA>"
                + "<QG_GeneratedQuery_DatasetB>" + TwoRows + "</QG_GeneratedQuery_DatasetB><groupByGridStoreCheckSumHidden>[{\"name\":\"n\"}]</groupByGridStoreCheckSumHidden></Table1></NewDataSet>");
            SetAttribute(db, test, "ProcessStopped", "0");
            var datasetCompare = Programs.Prepare("DatasetCompare", new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString });
            folder = Programs.Prepare("ExecutionFlowExe", new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString, ["executerPath"] = System.IO.Path.Combine(datasetCompare, "DatasetCompare.exe") });

            var colours = RunFlow(NewObject(db, "Execution Flow"), out var result,
                Shape("T", "", "", 0, Link("S"), Link("F"), test: test), Shape("S", TwoRows, "Greater", 5), Shape("F", TwoRows, "Greater", 5));

            Assert.Equal(new[] { "green", "green", "white" }, new[] { "T", "S", "F" }.Select(id => colours[id]));
            Assert.Equal(0, result.ExitCode);
        }

        [Fact]
        public void TestShapeWhoseExecuterWritesMoreThanAPipeHoldsEnds()
        {
            // The executer writes 200 KB and leaves the test's TestFailed at 0.
            int test = NewObject(db, "Compare Tables");
            SetAttribute(db, test, "TestFailed", "0");
            var executer = System.IO.Path.Combine(folder, "executer.sh");
            System.IO.File.WriteAllText(executer, "#!/bin/sh\nhead -c 200000 /dev/zero\n");
            System.Diagnostics.Process.Start("chmod", "+x " + executer).WaitForExit();
            folder = Programs.Prepare("ExecutionFlowExe", new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString, ["executerPath"] = executer });

            var colours = RunFlow(NewObject(db, "Execution Flow"), out var result, Shape("T", "", "", 0, Link("S"), test: test), Shape("S", TwoRows, "Greater", 5));

            Assert.Equal(new[] { "green", "green" }, new[] { "T", "S" }.Select(id => colours[id]));
        }
    }
}
