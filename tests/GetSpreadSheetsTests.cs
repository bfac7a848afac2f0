/*
 * Runs getSpreadSheetsExcel.exe on a workbook written by TestWorkbook and checks the SheetNames
 * attribute it saves under an object key, both for a real file and for a missing one. It also
 * checks that TXTToSQLTests.Load can then load a sheet by its name through that saved list.
 * SpreadSheetRepository is a class fixture, so every test shares one database and one workbook,
 * which are removed together on disposal. Each test passes its own object key, so the attributes
 * and log rows of one test stay apart from those of the others in the shared database.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security;
using Xunit;

namespace QualityGates.Tests
{
    // getSpreadSheetsExcel (005): saves a workbook's sheet list on an object; TXTToSQL (002) finds a
    // sheet through it.
    public class GetSpreadSheetsTests : IClassFixture<SpreadSheetRepository>
    {
        readonly SqlServerStandIn db;
        readonly string path;
        public GetSpreadSheetsTests(SpreadSheetRepository repository) { db = repository.Db; path = repository.Book; }

        /// <summary>
        /// Spaces in the folder and file name are passed as the token "SpaceReplace", so each value
        /// stays a single argument. The workbook's folder ("qg book …") and name ("Two
        /// Sheets.xlsx") both hold spaces, so every call goes through this replacement.
        /// </summary>
        void GetSpreadSheets(string dir, string file, int key) =>
            Programs.Run(Programs.Prepare("getSpreadSheetsExcel", SpreadSheetRepository.Config(db)), "getSpreadSheetsExcel.exe",
                dir.Replace(" ", "SpaceReplace"), file.Replace(" ", "SpaceReplace"), key.ToString());

        [Fact]
        public void SavesTheSheetListOfTheWorkbook()
        {
            GetSpreadSheets(Path.GetDirectoryName(path), Path.GetFileName(path), 6001);
            // The saved value is two bracketed lists: the sheets, each with its name and its align
            // form, and one status entry with a timestamp, an empty Message and Fail '0'. The
            // sheet whose name has a space gets an align quoted with escaped single quotes ('My
            // Data$').
            Assert.Matches(@"^\[\[\{name: 'Sheet1',align: 'Sheet1\$'\},\{name: 'My Data',align: '\\'My Data\$\\''\}\],\[\{LastRefresh:'\d{4}-\d\d-\d\d \d\d:\d\d:\d\d',Message:'',Fail:'0'\}\]\]$",
                db.Attribute(6001, "SheetNames"));
        }

        [Fact]
        public void MissingFileSavesFail1AndLogsTheError()
        {
            // The random part makes the file certain to be absent and makes its name unique, so
            // the message and the log rows found below belong to this run only.
            string file = "missing " + Guid.NewGuid().ToString("N") + ".xlsx";
            GetSpreadSheets(Path.GetTempPath(), file, 6002);
            // The sheet list is empty and the message carries the file name; note the space before
            // ",Fail" in the expected text.
            Assert.Matches(@"^\[\[\],\[\{LastRefresh:'[^']+',Message:'[^']*" + file + @"[^']*' ,Fail:'1'\}\]\]$", db.Attribute(6002, "SheetNames"));
            // The count goes through LIKE '%name%' on OnError rows of this user, so exactly one
            // logged error must mention this file.
            Assert.Equal(1, SpreadSheetRepository.ErrorsLogged(db, "QG_GetSpreadheets", file));
        }

        [Fact]
        public void TXTToSQLFindsTheSheetThroughTheSavedList()
        {
            GetSpreadSheets(Path.GetDirectoryName(path), Path.GetFileName(path), 6003);
            // Uses the same key 6003 under which the sheet list was just saved, which is how the
            // loader finds "My Data".
            TXTToSQLTests.Load(db, "My Data", path, "T_MyData", 6003);
            Assert.Equal(new object[] { "v1", "v2" }, db.Query("SELECT K FROM dbo.T_MyData ORDER BY K").Rows.Cast<System.Data.DataRow>().Select(r => r[0]));
            Assert.Contains("Fail:'0'", db.Attribute(6003, "ExcelToSQLResult"));
        }
    }

    public sealed class SpreadSheetRepository : IDisposable
    {
        public readonly SqlServerStandIn Db = SqlServerStandIn.Start();
        public readonly string Book = TestWorkbook.TwoSheets();
        /// <summary>
        /// The workbook lives alone in its own temporary folder, so the whole folder is deleted
        /// recursively.
        /// </summary>
        public void Dispose() { Db.Dispose(); Directory.Delete(Path.GetDirectoryName(Book), true); }

        public static Dictionary<string, string> Config(SqlServerStandIn db) =>
            new Dictionary<string, string> { ["RepConnectionString"] = db.ConnectionString, ["LogLevel"] = "3" };

        public static int ErrorsLogged(SqlServerStandIn db, string username, string text) =>
            Convert.ToInt32(db.Scalar("SELECT COUNT(*) FROM AppLog WHERE Username = @u AND LogEvent = 'OnError' AND EventDescription LIKE @d",
                ("@u", username), ("@d", "%" + text + "%")));
    }

    // Writes a small .xlsx (inline strings, numbers, dates with style 1 = date format 14).
    public static class TestWorkbook
    {
        // Sheet1: Id (numbers), Name (text), When (dates), Mixed (a number and a text); "My Data": K (text).
        public static string TwoSheets()
        {
            // Eight random hex characters keep concurrent fixtures from sharing a folder; the
            // space in the name is deliberate input for the space handling above.
            string dir = Path.Combine(Path.GetTempPath(), "qg book " + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, "Two Sheets.xlsx");
            // The first row of each sheet is its header; each value's type picks its cell form in
            // Write (string, DateTime or number).
            Write(path, ("Sheet1", new[] { new object[] { "Id", "Name", "When", "Mixed" }, new object[] { 1, "a", new DateTime(2020, 1, 2), 5 }, new object[] { 2.5, "b", new DateTime(2021, 3, 4), "x" } }),
                ("My Data", new[] { new object[] { "K" }, new object[] { "v1" }, new object[] { "v2" } }));
            return path;
        }

        static void Write(string path, params (string Name, object[][] Rows)[] sheets)
        {
            using (var zip = new ZipArchive(File.Create(path), ZipArchiveMode.Create))
            {
                // In ZipArchiveMode.Create only one entry may be open at a time, so each writer is
                // disposed, closing its entry, before the next Put.
                void Put(string name, string xml) { using (var w = new StreamWriter(zip.CreateEntry(name).Open())) w.Write(xml); }
                const string ns = "xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"";
                // Sheets are numbered from 1: sheet i gets sheetId i+1 and relationship rId{i+1},
                // which the rels file maps to worksheets/sheet{i+1}.xml.
                Put("xl/workbook.xml", $"<workbook {ns}><sheets>" + string.Concat(sheets.Select((s, i) => $"<sheet name=\"{SecurityElement.Escape(s.Name)}\" sheetId=\"{i + 1}\" r:id=\"rId{i + 1}\"/>")) + "</sheets></workbook>");
                Put("xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" + string.Concat(sheets.Select((s, i) =>
                    $"<Relationship Id=\"rId{i + 1}\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet\" Target=\"worksheets/sheet{i + 1}.xml\"/>")) + "</Relationships>");
                // Cell style s="1" refers to the second xf here, so only cells written with s="1"
                // get the date format.
                Put("xl/styles.xml", $"<styleSheet {ns}><cellXfs count=\"2\"><xf numFmtId=\"0\"/><xf numFmtId=\"14\" applyNumberFormat=\"1\"/></cellXfs></styleSheet>");
                for (int i = 0; i < sheets.Length; i++)
                    Put($"xl/worksheets/sheet{i + 1}.xml", $"<worksheet {ns}><sheetData>" + string.Concat(sheets[i].Rows.Select((row, r) => $"<row r=\"{r + 1}\">" + string.Concat(row.Select((v, c) =>
                    {
                        // Column letters come from 'A' + c, which covers 26 columns at most; rows
                        // are one-based, e.g. c = 2, r = 1 gives "C2".
                        string at = $"r=\"{(char)('A' + c)}{r + 1}\"";
                        // Dates are stored as OLE Automation serial numbers with the style index
                        // 1, e.g. 2020-01-02 becomes 43832; the invariant culture keeps '.' as the
                        // decimal point, so 2.5 is written "2.5".
                        return v is string s ? $"<c {at} t=\"inlineStr\"><is><t>{SecurityElement.Escape(s)}</t></is></c>"
                            : v is DateTime d ? $"<c {at} s=\"1\"><v>{d.ToOADate().ToString(CultureInfo.InvariantCulture)}</v></c>"
                            : $"<c {at}><v>{Convert.ToString(v, CultureInfo.InvariantCulture)}</v></c>";
                    })) + "</row>")) + "</sheetData></worksheet>");
            }
        }
    }
}
