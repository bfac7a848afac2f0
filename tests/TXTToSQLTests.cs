/*
 * Runs the TXTToSQL executable against workbooks from the shared SpreadSheetRepository fixture,
 * then checks the created SQL table and the ExcelToSQLResult attribute stored under the run's key.
 * Most tests first store the sheet list under a key, then run the program with that key. Each test
 * uses its own keys, so attribute results from different tests do not mix.
 */
using System;
using System.Data;
using System.IO;
using Xunit;

namespace QualityGates.Tests
{
    // TXTToSQL (002): loads a workbook sheet into a SQL table, named by the sheet key's sheetnames list.
    public class TXTToSQLTests : IClassFixture<SpreadSheetRepository>
    {
        // What getSpreadSheetsExcel saves for TestWorkbook.TwoSheets().
        const string SheetNames = @"[[{name: 'Sheet1',align: 'Sheet1$'},{name: 'My Data',align: '\'My Data$\''}],[{LastRefresh:'2024-01-01 00:00:00',Message:'',Fail:'0'}]]";
        /// <summary>
        /// Workbook path and database both come from the class fixture, so every test in this class
        /// shares them.
        /// </summary>
        readonly string Book;
        readonly SqlServerStandIn db;
        public TXTToSQLTests(SpreadSheetRepository repository) { db = repository.Db; Book = repository.Book; }

        // Runs TXTToSQL as its callers do: spaces as SpaceReplace, the target (database catalog) as an OLE DB connection string.
        internal static void Load(SqlServerStandIn db, string sheet, string path, string table, int key, string autotype = "false", string template = "false", string statistics = "false", string catalog = "QualityGates")
        {
            // The program's config points at the repository database. The load target is passed
            // separately as the sixth argument.
            string folder = Programs.Prepare("TXTToSQL", SpreadSheetRepository.Config(db));
            // Spaces become SpaceReplace in every argument, so "Two Sheets.xlsx" is passed as
            // "TwoSpaceReplaceSheets.xlsx". The catalog swap only works if the connection string
            // contains exactly "Catalog=QualityGates;". The key goes last.
            Programs.Run(folder, "TXTToSQL.exe", sheet.Replace(" ", "SpaceReplace"), Path.GetDirectoryName(path).Replace(" ", "SpaceReplace"), Path.GetFileName(path).Replace(" ", "SpaceReplace"),
                "dbo", table, ("Provider=SQLOLEDB.1;" + db.ConnectionString.Replace("Catalog=QualityGates;", "Catalog=" + catalog + ";")).Replace(" ", "SpaceReplace"), autotype, template, statistics, key.ToString());
        }

        void Load(string table, int key, string autotype = "false", string template = "false", string statistics = "false", string path = null, string catalog = "QualityGates")
        {
            // The sheet list is saved under the key before each run. Tests that call the static
            // Load directly skip this step, so their key has no sheetnames.
            db.Execute("exec SP_App_SetObject_Attribute @k, 'sheetnames', @v", ("@k", key), ("@v", SheetNames));
            Load(db, "Sheet1", path ?? Book, table, key, autotype, template, statistics, catalog);
        }

        /// <summary>
        /// Ordering by Name makes row 0 "a" and row 1 "b", whatever order the rows were inserted
        /// in.
        /// </summary>
        DataTable Table(string table) => db.Query("SELECT * FROM dbo." + table + " ORDER BY Name");

        [Fact]
        public void DataModeCreatesTheTableFromTheSheetAndCopiesEveryRow()
        {
            Load("T_Data", 5001);
            DataTable t = Table("T_Data");
            Assert.Equal(new[] { "Id", "Name", "When", "Mixed" }, new[] { t.Columns[0].ColumnName, t.Columns[1].ColumnName, t.Columns[2].ColumnName, t.Columns[3].ColumnName });
            // Without autotype, cells come back as text, so Id is "1", not 1.
            Assert.Equal(new object[] { "1", "a", "5" }, new[] { t.Rows[0]["Id"], t.Rows[0]["Name"], t.Rows[0]["Mixed"] });
            Assert.Equal(new object[] { "2.5", "b", "x" }, new[] { t.Rows[1]["Id"], t.Rows[1]["Name"], t.Rows[1]["Mixed"] });
            Assert.Matches(@"^\[\{LastRefresh:'[^']+',Message:'T_Data',Fail:'0'\}\]$", db.Attribute(5001, "ExcelToSQLResult"));
        }

        [Fact]
        public void AutoTypeCreatesTypedColumns()
        {
            Load("T_Typed", 5002, autotype: "true");
            DataTable t = Table("T_Typed");
            // With autotype, Id becomes numeric (2.5) and When becomes a date. Mixed holds both
            // "5" and "x", so it stays text.
            Assert.Equal(2.5, t.Rows[1]["Id"]);
            Assert.Equal(new DateTime(2021, 3, 4), t.Rows[1]["When"]);
            Assert.Equal("x", t.Rows[1]["Mixed"]);
        }

        [Fact]
        public void TemplateModeKeepsTheTableAndAppends()
        {
            // The first plain load creates 2 rows. The template load then appends 2 more, giving
            // 4. The last plain load brings the count back to 2.
            Load("T_Template", 5003);
            Load("T_Template", 5003, template: "true");
            Assert.Equal(4, Table("T_Template").Rows.Count);
            Load("T_Template", 5003);
            Assert.Equal(2, Table("T_Template").Rows.Count);
        }

        [Fact]
        public void StatisticsModeWritesOneFileNameCountRowsRow()
        {
            Load("T_Stats", 5004, statistics: "true");
            DataTable t = db.Query("SELECT FileName, CountRows FROM dbo.T_Stats");
            Assert.Single(t.Rows);
            Assert.Equal(Path.GetFileName(Book), t.Rows[0]["FileName"]);
            // CountRows is compared as text so the test does not depend on the column's SQL type.
            Assert.Equal("2", t.Rows[0]["CountRows"].ToString());
        }

        // The target database holds no repository procedures; the result, loaded or failed, goes to the repository.
        [Theory]
        [InlineData(5007, "Two Sheets.xlsx", "Fail:'0'")]
        [InlineData(5008, "nothere.xlsx", "Fail:'1'")]
        public void ResultIsSavedInTheRepositoryWhenTheTargetIsAnotherDatabase(int key, string file, string fail)
        {
            // Only the target catalog changes to Staging. The result is still read from the
            // repository database.
            Load("T_Other", key, path: Path.Combine(Path.GetDirectoryName(Book), file), catalog: "Staging");
            Assert.Contains(fail, db.Attribute(key, "ExcelToSQLResult"));
        }

        [Theory]
        [InlineData(false, "There is no row at position 0")]
        [InlineData(true, "nothere.xlsx")]
        public void MissingSheetListOrFileEndsWithFail1AndAnAppLogError(bool withSheetList, string message)
        {
            // Key 5005 never gets a sheet list, so the program fails when it reads the list and
            // reports "There is no row at position 0".
            int key = withSheetList ? 5006 : 5005;
            string missing = Path.Combine(Path.GetDirectoryName(Book), "nothere.xlsx");
            if (withSheetList) Load("T_Missing", key, path: missing);
            else Load(db, "Sheet1", Book, "T_Missing", key);
            Assert.Matches(@"^\[\{LastRefresh:'[^']+',Message:'[^']*" + message + @"[^']*' ,Fail:'1'\}\]$", db.Attribute(key, "ExcelToSQLResult"));
            // Exactly one app log error under XLSToSQL must contain the message.
            Assert.Equal(1, SpreadSheetRepository.ErrorsLogged(db, "XLSToSQL", message));
        }
    }
}
