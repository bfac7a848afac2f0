using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace QualityGates.Tests
{
    // ExecutionFlowExe.exe <flowObjectKey> on flows of query shapes stored in the repository of the
    // SQL Server stand-in; the queries reach it through the OLE DB stand-in (SQLOLEDB).
    public class ExecutionFlowTests : IDisposable
    {
        readonly SqlServerStandIn db = SqlServerStandIn.Start();
        readonly string folder;
        readonly int dataSource;

        public ExecutionFlowTests()
        {
            folder = Programs.Prepare("ExecutionFlowExe", new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString });
            db.Execute("CREATE TABLE FlowRows (n int); INSERT INTO FlowRows VALUES (1); INSERT INTO FlowRows VALUES (2)");
            dataSource = NewObject("Data Source");
            SetAttribute(dataSource, "Connection String", "Provider=SQLOLEDB;" + db.ConnectionString);
        }

        public void Dispose() { db.Dispose(); }

        int NewObject(string type) =>
            Convert.ToInt32(db.Scalar("INSERT INTO Objects (ObjectName, ObjectTypeName) VALUES (@type, @type); SELECT SCOPE_IDENTITY()", ("@type", type)));

        void SetAttribute(int key, string name, string value) =>
            db.Execute("exec [SP_App_SetObject_Attribute] @key, @name, @value", ("@key", key), ("@name", name), ("@value", value));

        string Attribute(int key, string name) =>
            (string)db.Scalar("SELECT ObjectAttrValue FROM ObjectAttributes WHERE ObjectKey = @key AND ObjectAttrName = @name", ("@key", key), ("@name", name));

        static string Links(params string[] ids) =>
            ids.Length == 0 ? "" : "{\"items\":[" + string.Join(",", ids.Select(id => "{\"name\":\"" + id + "\"}")) + "]}";

        XElement QueryShape(string id, string query, string failWhen, int rows, string onSuccess = "", string onFailure = "", string onCompletion = "") =>
            new XElement("XML_Serializer_Tag",
                new XElement("id", id), new XElement("shapeType", "queryShape"), new XElement("fillColor", "white"),
                new XElement("testToExecute", ""), new XElement("queryToExecute", query), new XElement("queryDataSourceID", dataSource),
                new XElement("failWhenCombo", failWhen), new XElement("failWhenNumOfRowsGraterLowerEqual", rows),
                new XElement("shapeToExecuteOnSuccess", onSuccess), new XElement("shapeIDToExecuteOnFailure", onFailure),
                new XElement("shapeToExecuteOnCompletion", onCompletion), new XElement("External_P1", ""), new XElement("External_P2", ""));

        // A -success-> B, A -failure-> C, A -completion-> D; A's query gives two rows.
        Dictionary<string, string> RunFlow(int failWhenAGreater, string queryC, int failWhenDEqual, out ProgramResult result, out int key)
        {
            key = NewObject("Execution Flow");
            const string query = "SELECT n FROM FlowRows";
            var flow = new XElement("array",
                QueryShape("A", query, "Greater", failWhenAGreater, Links("B"), Links("C"), Links("D")),
                QueryShape("B", query, "Lower", 1),
                QueryShape("C", queryC, "Greater", 5),
                QueryShape("D", query, "Equal", failWhenDEqual));
            SetAttribute(key, "value", flow.ToString());

            result = Programs.Run(folder, "ExecutionFlowExe.exe", key.ToString());

            return XElement.Parse(Attribute(key, "value")).Elements().ToDictionary(s => s.Element("id").Value, s => s.Element("fillColor").Value);
        }

        [Fact]
        public void PassingStartShapeRunsItsSuccessAndCompletionShapes()
        {
            var colours = RunFlow(2, "SELECT n FROM FlowRows", 5, out var result, out int key);

            Assert.Equal("green", colours["A"]);
            Assert.Equal("green", colours["B"]);
            Assert.Equal("white", colours["C"]);
            Assert.Equal("green", colours["D"]);
            Assert.Equal("0", Attribute(key, "TestFailed"));
            Assert.Equal("0", db.Scalar("SELECT TestFailed FROM QualityGatesLog WHERE ObjectKey = @key", ("@key", key)));
            Assert.Equal(0, result.ExitCode);
        }

        [Fact]
        public void FailingStartShapeRunsItsFailureShapeAndAFailingQueryIsLogged()
        {
            // C's query fails: logged, and the flow goes on to D (its error row is one row, not above 5).
            var colours = RunFlow(1, "SELECT n FROM NoSuchTable", 2, out var result, out int key);

            Assert.Equal("red", colours["A"]);
            Assert.Equal("white", colours["B"]);
            Assert.Equal("green", colours["C"]);
            Assert.Equal("red", colours["D"]);
            Assert.Equal("1", Attribute(key, "TestFailed"));
            Assert.Equal(1, result.ExitCode);
            Assert.NotNull(db.Scalar("SELECT EventDescription FROM AppLog WHERE ObjectKey = @key AND EventDescription LIKE 'Custom Query Have Error%'", ("@key", key)));
        }
    }
}
