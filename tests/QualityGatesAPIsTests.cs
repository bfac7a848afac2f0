using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace QualityGates.Tests
{
    // QualityGatesAPIs.exe <document> <action> <key or name> [connstr] on a document stand-in file
    // (two sheets, three objects), against the SQL Server stand-in.
    public class QualityGatesAPIsTests : IClassFixture<QualityGatesAPIsTests.Repository>
    {
        public sealed class Repository : IDisposable
        {
            public readonly SqlServerStandIn Db = SqlServerStandIn.Start();
            public void Dispose() => Db.Dispose();
        }

        const string Document = @"<document>
  <sheet id=""SH01"" name=""Sales"">
    <object id=""CH01"" type=""11"" caption=""Sales by region"">
      Region	Amount
      North	10
      South	20
    </object>
    <object id=""LB01"" type=""1"" caption=""Region"">
      Region
      North
    </object>
  </sheet>
  <sheet id=""SH02"" name=""Customer's"">
    <object id=""TB01"" type=""4"" caption=""Customers"">
      Customer	Region
      Ann	North
    </object>
  </sheet>
  <field name=""Region"" tables=""Sales,Customers"" total=""0""/>
  <field name=""Customer"" tables=""Customers"" total=""5""/>
  <field name=""Amount"" tables=""Sales"" total=""3""/>
</document>";

        readonly SqlServerStandIn db;
        readonly string folder;

        public QualityGatesAPIsTests(Repository repository)
        {
            db = repository.Db;
            folder = Programs.Prepare("QualityGatesAPIs", new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString });
        }

        [Fact]
        public void ActionsSaveTheDocumentsTablesObjectsDataAndCounts()
        {
            // A space in the document's path travels as "SpaceReplace".
            Directory.CreateDirectory(Path.Combine(folder, "my docs"));
            File.WriteAllText(Path.Combine(folder, "my docs", "sales.xml"), Document);
            string document = Path.Combine(folder, "mySpaceReplacedocs", "sales.xml");
            string dataConnection = "Provider=SQLOLEDB;" + db.ConnectionString;

            Assert.Equal(0, Programs.Run(folder, "QualityGatesAPIs.exe", document, "GetTablesNames", "41").ExitCode);
            Assert.Equal("[[{name: 'Sales'},{name: 'Customers'}]]", db.Attribute(41, "JsonQVTablesnames"));

            Programs.Run(folder, "QualityGatesAPIs.exe", document, "GetObjectsIDs", "42");
            Assert.Equal("[[{SheetID: 'SH01',SheetTitle: 'Sales',ObjectTypeID: '11',ObjectTypeName: 'EQ_TYPE_STRAIGHTTABLEBOX',ObjectID: 'CH01',ObjectCaption: 'Sales by region',WebMethod: 'GetObjectData'},"
                + "{SheetID: 'SH01',SheetTitle: 'Sales',ObjectTypeID: '1',ObjectTypeName: 'EQ_TYPE_LISTBOX',ObjectID: 'LB01',ObjectCaption: 'Region',WebMethod: 'GetObjectData'},"
                + "{SheetID: 'SH02',SheetTitle: 'Customer\\'s',ObjectTypeID: '4',ObjectTypeName: 'EQ_TYPE_TABLEBOX',ObjectID: 'TB01',ObjectCaption: 'Customers',WebMethod: 'GetObjectData'}]]",
                db.Attribute(42, "JsonQVObjectNames"));

            Programs.Run(folder, "QualityGatesAPIs.exe", document, "GetObjectData", "CH01", dataConnection);
            var data = db.Query("SELECT Region, Amount FROM [CH01] ORDER BY Region");
            Assert.Equal(new[] { "North|10", "South|20" }, data.Rows.Cast<System.Data.DataRow>().Select(r => r[0] + "|" + r[1]));

            // The first field of the table with a nonzero total gives the count: Customer, not Region.
            Programs.Run(folder, "QualityGatesAPIs.exe", document, "GetTableCount", "Customers", dataConnection);
            Assert.Equal("5", db.Scalar("SELECT [Count] FROM [Customers]").ToString());
        }

        [Fact]
        public void EmptyFieldKeepsLaterValuesInTheirColumns()
        {
            string document = Path.Combine(folder, "gaps.xml");
            File.WriteAllText(document, "<document><sheet id=\"SH01\" name=\"Sales\"><object id=\"GP01\" type=\"4\" caption=\"Gaps\">\nRegion\tRep\tAmount\nNorth\t\t10\n</object></sheet></document>");

            Programs.Run(folder, "QualityGatesAPIs.exe", document, "GetObjectData", "GP01", "Provider=SQLOLEDB;" + db.ConnectionString);

            Assert.Equal("North||10", string.Join("|", db.Query("SELECT Region, Rep, Amount FROM [GP01]").Rows[0].ItemArray));
        }

        [Fact]
        public void FailedSaveFailsTheAction()
        {
            File.WriteAllText(Path.Combine(folder, "sales.xml"), Document);
            // The save procedure takes no arguments for this run, so the save errors.
            string procedure = Regex.Match(File.ReadAllText(Path.Combine(Programs.Root, "db", "repository.sql")), @"CREATE (PROCEDURE \[dbo\]\.\[SP_App_SetObject_Attribute\].*?)\nGO", RegexOptions.Singleline).Groups[1].Value;
            db.Execute("ALTER PROCEDURE [dbo].[SP_App_SetObject_Attribute] AS RETURN 0");
            try { Programs.Run(folder, "QualityGatesAPIs.exe", Path.Combine(folder, "sales.xml"), "GetObjectsIDs", "44"); }
            finally { db.Execute("ALTER " + procedure); }

            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM AppLog WHERE EventStatus = @status", ("@status", "Function name:GetObjectsIDs Failed to run"))));
        }

        [Fact]
        public void MissingDocumentIsLoggedAndNothingSaved()
        {
            Programs.Run(folder, "QualityGatesAPIs.exe", Path.Combine(folder, "none.xml"), "GetTablesNames", "43");

            Assert.Null(db.Attribute(43, "JsonQVTablesnames"));
            Assert.Equal(1, Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM AppLog WHERE EventStatus = @status", ("@status", "Function name:GetTablesNames Failed to run"))));
        }
    }
}
