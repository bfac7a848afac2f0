using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using DatasetCompare;
using Xunit;

namespace QualityGates.Tests
{
    public class DatasetCompareRepository : IDisposable
    {
        public readonly SqlServerStandIn Db = SqlServerStandIn.Start();
        public void Dispose() { Db.Dispose(); }
    }

    // What both DatasetCompare test classes use: the repository, its objects and the form's members.
    public abstract class DatasetCompareTestBase
    {
        protected readonly SqlServerStandIn db;
        protected DatasetCompareTestBase(DatasetCompareRepository repository) { db = repository.Db; }

        // A new object with its attributes (environment, name, value); returns its key.
        protected int NewObject(string name, string type, params (int, string, string)[] attributes)
        {
            db.Execute("insert into Objects (ObjectName, ObjectTypeName) values (@name, @type)", ("@name", name), ("@type", type));
            // The key is read back as max(ObjectKey) for the name, so if the name already exists
            // the newest object's key is returned; tests add a GUID to names where this matters.
            int key = Convert.ToInt32(db.Scalar("select max(ObjectKey) from Objects where ObjectName = @name", ("@name", name)));
            // Each attribute tuple is (environment key, attribute name, value); the tests use -1
            // for values shared by all environments.
            foreach (var a in attributes)
                db.Execute("insert into ObjectAttributes (ObjectKey, EnvironmentKey, ObjectAttrName, ObjectAttrValue) values (@k, @e, @n, @v)",
                    ("@k", key), ("@e", a.Item1), ("@n", a.Item2), ("@v", a.Item3));
            return key;
        }

        protected QualityGateDefinitionForm Window()
        {
            var form = new QualityGateDefinitionForm(new string[0]);
            form.RepositoryConnectionString = db.ConnectionString;
            return form;
        }

        protected static T Field<T>(object form, string name) where T : class
        {
            // GetField gives null for an unknown name, so a renamed field fails here with a
            // NullReferenceException, and a field of another type fails the cast with an
            // InvalidCastException.
            return (T)typeof(QualityGateDefinitionForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        protected static object Call(object form, string method, params object[] args)
        {
            // An exception thrown inside the method comes back wrapped in a
            // TargetInvocationException; args must match the method's parameter list exactly, in
            // count and type.
            return typeof(QualityGateDefinitionForm).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, args);
        }
    }

    // DatasetCompare (006): the batch run of a stored test, and the compare's rules through the form's own code.
    [Collection("DatasetCompare forms")] // Mono builds its file dialogs' shared folder list unlocked: one form at a time.
    public class DatasetCompareRunTests : DatasetCompareTestBase, IClassFixture<DatasetCompareRepository>
    {
        public DatasetCompareRunTests(DatasetCompareRepository repository) : base(repository) { }

        void SetAttr(int key, int env, string name, string value)
        {
            // Delete then insert, so afterwards the key, environment and name have exactly one row
            // holding the new value, whether or not one existed before.
            db.Execute("delete from ObjectAttributes where ObjectKey = @k and EnvironmentKey = @e and ObjectAttrName = @n", ("@k", key), ("@e", env), ("@n", name));
            db.Execute("insert into ObjectAttributes (ObjectKey, EnvironmentKey, ObjectAttrName, ObjectAttrValue) values (@k, @e, @n, @v)", ("@k", key), ("@e", env), ("@n", name), ("@v", value));
        }

        string Attr(int key, string name)
        {
            // Reads only the environment -1 value, which is where the batch run's results are
            // expected.
            return Convert.ToString(db.Scalar("select ObjectAttrValue from ObjectAttributes where ObjectKey = @k and EnvironmentKey = -1 and ObjectAttrName = @n", ("@k", key), ("@n", name)));
        }

        static string Settings(params (string, string)[] columns)
        {
            // Builds a stored test's settings XML as one Table1 row with one element per pair,
            // with values XML-escaped; for example ("failWhen", "Lower") gives
            // <NewDataSet><Table1><failWhen>Lower</failWhen></Table1></NewDataSet>.
            return "<NewDataSet><Table1>" + string.Concat(columns.Select(c => "<" + c.Item1 + ">" + System.Security.SecurityElement.Escape(c.Item2) + "</" + c.Item1 + ">")) + "</Table1></NewDataSet>";
        }

        [Fact]
        public void BatchRunComparesTheStoredTestSavesItsResultLogsItAndMailsIt()
        {
            // Keyed on k, the two tables give one of each outcome: key 1 equal, key 2 different
            // (20 against 21), key 3 only in A and key 4 only in B.
            db.Execute("create table RunA (k int, v int)");
            db.Execute("create table RunB (k int, v int)");
            db.Execute("insert into RunA (k, v) values (1, 10), (2, 20), (3, 30)");
            db.Execute("insert into RunB (k, v) values (1, 10), (2, 21), (4, 40)");
            int source = NewObject("Run source", "Datasource",
                (7, "Connection String", "Provider=SQLOLEDB;Data Source=127.0.0.1," + db.Port + ";Initial Catalog=QualityGates;User ID=sa;Password=QualityGates1;"));
            // Both datasets read through the same datasource, k is the join column, and mail on
            // failure names two addresses, only one of which is in the allowed domain set below.
            int test = NewObject("Run A against B", "Compare Tables", (-1, "value", Settings(("QG_ConnectionObjectKey_DatasetA", source.ToString()), ("QG_ConnectionObjectKey_DatasetB", source.ToString()),
                ("QG_GeneratedQuery_DatasetA", "select k, v from RunA order by k"), ("QG_GeneratedQuery_DatasetB", "select k, v from RunB order by k"),
                ("groupByGridStoreCheckSumHidden", "[{\"name\":\"k\"}]"), ("mailonfailure", "qa@example.com,boss@elsewhere.org"))), (-1, "ProcessStopped", "0"));
            using (var smtp = new SmtpSink())
            {
                // Mail settings point at the sink's loopback port; the allowed-domains attribute
                // keeps the test's recipients to example.com.
                NewObject("Mail settings", "Admin.mail", (-1, "SMTP", "127.0.0.1"), (-1, "Port", smtp.Port.ToString()), (-1, "Mail_Sender", "gates@example.com"),
                    (-1, "Allowed Domains(Empty or Domain1.com;Domain2.com)", "example.com"));
                var folder = Programs.Prepare("DatasetCompare", new Dictionary<string, string> { { "RepConnectionString", db.ConnectionString } });

                // Arguments are the test key, "Application" and environment 7; a failing compare
                // is expected to exit with 1 and a passing one with 0.
                var run = Programs.Run(folder, "DatasetCompare.exe", test.ToString(), "Application", "7");
                Assert.True(1 == run.ExitCode, run.Output + run.Error);
                Assert.Equal(new[] { "1", "1", "1", "1" }, new[] { "txtPassOK", "txtDifferentRows", "txtRowInAonly", "txtRowInBonly" }.Select(n => Attr(test, n)));
                Assert.Equal("1", Attr(test, "TestFailed"));
                Assert.Contains("Exists Only In B", Attr(test, "DiffRowsAtoB"));
                Assert.Contains("<v>30</v>", Attr(test, "ResultA"));
                Assert.True(Convert.ToInt32(db.Scalar("select count(*) from QualityGatesLog where ObjectKey = @k", ("@k", test))) > 0);
                // Only the address in the allowed domain is expected to reach the sink.
                Assert.Equal(new[] { "qa@example.com" }, smtp.Recipients.ToArray());

                // B now equals A, so all three keys pass, and ResultChanged is expected to be 1
                // because the result moved from failed to passed.
                db.Execute("delete from RunB");
                db.Execute("insert into RunB (k, v) values (1, 10), (2, 20), (3, 30)");
                run = Programs.Run(folder, "DatasetCompare.exe", test.ToString(), "Application", "7");
                Assert.True(0 == run.ExitCode, run.Output + run.Error);
                Assert.Equal("3", Attr(test, "txtPassOK"));
                Assert.Equal("1", Attr(test, "ResultChanged"));

                // The mailed table keeps a data column named like x_id; the attached CSV quotes a value with a comma.
                const string cityA = "select k, v, 'Paris, France' as city_id from RunA order by k";
                // B runs the same query with "where k < 3" inserted before "order by", so key 3
                // exists only in A and the run fails and mails again, this time with the data
                // table and the CSV attachment switched on.
                SetAttr(test, -1, "value", Settings(("QG_ConnectionObjectKey_DatasetA", source.ToString()), ("QG_ConnectionObjectKey_DatasetB", source.ToString()),
                    ("QG_GeneratedQuery_DatasetA", cityA), ("QG_GeneratedQuery_DatasetB", cityA.Replace("order", "where k < 3 order")),
                    ("groupByGridStoreCheckSumHidden", "[{\"name\":\"k\"}]"), ("mailonfailure", "qa@example.com"), ("attachExel", "on"), ("adddataresult", "on")));
                run = Programs.Run(folder, "DatasetCompare.exe", test.ToString(), "Application", "7");
                Assert.True(1 == run.ExitCode, run.Output + run.Error);
                // The column city_id is expected in the mail's HTML with its underscore shown as a
                // space.
                Assert.Contains("<b>city id</b>", smtp.Data);
                // The CSV is expected in the run folder as Excel<test key>.csv, with the
                // comma-containing value quoted.
                Assert.Contains(",1,10,\"Paris, France\"", File.ReadAllText(Path.Combine(folder, "Excel" + test + ".csv")));
            }
        }

        // The form with its controls set as a loaded test sets them; queries run on the stand-in through SqlClient.
        QualityGateDefinitionForm Form(string type, string queryA, string queryB, string fixOrPercent = "Fixed", string ratio = "0")
        {
            var form = Window();
            // Controls are set through their Text, so the name of each key must match a private
            // field of the form; QueryB gets "" when there is no dataset B.
            foreach (var pair in new Dictionary<string, string> { { "txtTestType", type }, { "ConnA", db.ConnectionString }, { "ConnB", db.ConnectionString },
                { "QueryA", queryA }, { "QueryB", queryB ?? "" }, { "txtTopFilterA", "1000" }, { "txtTopFilterB", "1000" }, { "cmbCSFixOrPercent", fixOrPercent },
                { "NumericCompareRatio", ratio }, { "txtTestID", "-1" } })
                Field<Control>(form, pair.Key).Text = pair.Value;
            Field<ComboBox>(form, "CmbProviderA").SelectedIndex = 1;
            Field<ComboBox>(form, "CmbProviderB").SelectedIndex = 1;
            // No query B selects the single-dataset radio button; otherwise the two-dataset one.
            Field<RadioButton>(form, queryB == null ? "rbRBR" : "rbRBRFBF").Checked = true;
            return form;
        }

        static string[] Counters(QualityGateDefinitionForm form)
        {
            // Counter order is same, different, only in A, only in B, the order every Counters
            // assertion uses.
            return new[] { "txtSame", "txtDiff", "txtAonly", "txtBonly" }.Select(n => Field<Control>(form, n).Text).ToArray();
        }

        static DataTable Diff(QualityGateDefinitionForm form)
        {
            // The cast fails if the grid is bound to anything other than a DataTable.
            return (DataTable)Field<DataGridView>(form, "DiffRowsAtoB").DataSource;
        }

        // Saves the form's result under a new test key with the "Pass OK" rows hidden and returns the saved DiffRowsAtoB.
        string SaveWithoutPassed(QualityGateDefinitionForm form, string type)
        {
            // A fresh object per save, so each save writes its attributes under its own key and
            // earlier saves cannot leak into the returned value.
            int key = NewObject("Saved " + type + Guid.NewGuid().ToString("N"), type);
            Field<Control>(form, "txtTestID").Text = key.ToString();
            Field<CheckBox>(form, "showSuccResult").Checked = false;
            Field<CheckBox>(form, "showDiffResult").Checked = true;
            Field<CheckBox>(form, "showExistInAAndNotInB").Checked = true;
            Field<CheckBox>(form, "showExistsInBAndNotInA").Checked = true;
            // The empty string array is wrapped in an object array so reflection passes it as the
            // method's single argument; passed bare, it would be taken as an empty argument list.
            Call(form, "SaveToRepository", new object[] { new string[0] });
            return Attr(key, "DiffRowsAtoB");
        }

        /// <summary>
        /// The same rows as RunA and RunB in the batch test, built inline so no table is needed.
        /// </summary>
        const string RowsA = "select 1 as k, 10 as v union all select 2, 20 union all select 3, 30";
        const string RowsB = "select 1 as k, 10 as v union all select 2, 21 union all select 4, 40";

        [Fact]
        public void CompareTablesKeysRowsByJoinColumnsAndGivesAParentRowPerKey()
        {
            using (var form = Form("Compare Tables", RowsA, RowsB))
            {
                Call(form, "Execute_Compare", new string[0], 1);
                Assert.Equal(new[] { "1", "1", "1", "1" }, Counters(form));
                Assert.Equal(1, form.TestResult);
                var diff = Diff(form);
                // Parent rows are those whose seventh column is empty; each child holds its
                // parent's sixth-column value in that seventh column, and the ninth column holds
                // the parent's compare result.
                var parents = diff.Rows.Cast<DataRow>().Where(r => r[6].ToString() == "").ToList();
                Assert.Equal(new[] { "Pass OK", "Different", "Exists Only In A", "Exists Only In B" }, parents.Select(r => r[8].ToString()));
                var different = diff.Rows.Cast<DataRow>().Where(r => r[6].ToString() == parents[1][5].ToString()).Select(r => r["v"].ToString());
                Assert.Equal(new[] { "20", "21" }, different);
                Assert.Equal(6, diff.Rows.Count - parents.Count);
                var percent = (DataTable)Field<DataGridView>(form, "DiffRowsAtoBPercent").DataSource;
                // Column v is compared on the two keys found in both datasets (1 and 2) and
                // differs on one of them, so 1 of 2 gives 50 percent, which is also the lowest
                // percentage shown.
                Assert.Equal(new object[] { "v", 2, 1, 50.0 }, percent.Rows[0].ItemArray);
                Assert.Equal("50", Field<Control>(form, "txtMinDiffPercent").Text);

                var saved = SaveWithoutPassed(form, "Compare Tables");
                // The passed key's value 10 is hidden in the saved result, while the Different
                // row's 21 is kept.
                Assert.DoesNotContain("<v>10</v>", saved);
                Assert.Contains("<v>21</v>", saved);

                // With no join columns the whole row is the key.
                Call(form, "Execute_Compare", new string[0], 0);
                // With whole rows as keys, (1,10) matches, (2,20) and (3,30) are only in A, and
                // (2,21) and (4,40) are only in B, so no row counts as Different.
                Assert.Equal(new[] { "1", "0", "2", "2" }, Counters(form));
            }
            using (var form = Form("Compare Tables", RowsA, RowsA))
            {
                Call(form, "Execute_Compare", new string[0], 1);
                Assert.Equal(new[] { "3", "0", "0", "0" }, Counters(form));
                Assert.Equal(0, form.TestResult);

                // "Compare and save to log" of a saved test file, then A against the last logged A.
                var file = Path.Combine(Path.GetTempPath(), "qg-" + Guid.NewGuid().ToString("N") + ".qat");
                File.WriteAllText(file, "");
                // The caption holds the open test file's path, and Execute_Compare is also given
                // that path; a .log file beside it is deleted at the end of the test.
                form.Text = file;
                Call(form, "Execute_Compare", new[] { file }, 1);
                // The first run logged A as RowsA; A now runs RowsB and, with the last logged A
                // loaded, is compared against RowsA, which gives one of each outcome again.
                Field<Control>(form, "QueryA").Text = RowsB;
                Field<CheckBox>(form, "chkLoadLastADataset").Checked = true;
                Call(form, "Execute_Compare", new[] { file }, 1);
                Assert.Equal(new[] { "1", "1", "1", "1" }, Counters(form));
                File.Delete(file);
                File.Delete(Path.ChangeExtension(file, ".log"));
            }
        }

        [Theory]
        [InlineData("Percent", "10", "Pass OK", 0)]
        [InlineData("Percent", "4", "Different", 1)]
        [InlineData("Fixed", "5", "Pass OK", 0)]
        [InlineData("Fixed", "4", "Different", 1)]
        public void CheckSumComparesByTheRatioSettingAndGivesAStatusRowBeforeItsAAndBRows(string fixOrPercent, string ratio, string status, int failed)
        {
            // A has 105 and B has 100, a difference of 5 (5 percent of 100). A 10 percent limit
            // passes and a 4 percent limit fails; a fixed limit of 5 passes, so a difference equal
            // to the limit is within it, and a fixed limit of 4 fails.
            using (var form = Form("Check Sum", "select 1 as k, 105 as total", "select 1 as k, 100 as total", fixOrPercent, ratio))
            {
                Call(form, "Execute_Compare", new string[0], 1);
                Assert.Equal(failed, form.TestResult);
                var diff = Diff(form);
                int last = diff.Columns.Count - 1;
                // Reads the third-last and last columns: the status row is marked Key and is
                // followed by its A row and its B row.
                Assert.Equal(new[] { status + "|Key", "|A", "|B" }, diff.Rows.Cast<DataRow>().Select(r => r[last - 2] + "|" + r[last]));
                // The status row carries the key but leaves total empty; the A row and the B row
                // carry the two totals.
                Assert.Equal(new[] { "1|", "1|105", "1|100" }, diff.Rows.Cast<DataRow>().Select(r => r["k"] + "|" + r["total"]));
            }
        }

        [Fact]
        public void CheckSumSaveDropsAHiddenStatusRowWithItsTwoRowsAndKeepsOneSidedRows()
        {
            // Key 1 is equal on both sides and key 2 exists only in A, so there is one pass, no
            // difference and one row only in A.
            using (var form = Form("Check Sum", "select 1 as k, 105 as total union all select 2, 7", "select 1 as k, 105 as total"))
            {
                Call(form, "Execute_Compare", new string[0], 1);
                Assert.Equal(new[] { "1", "0", "1", "0" }, Counters(form));
                var saved = SaveWithoutPassed(form, "Check Sum");
                // The passed status row and both of its 105 rows are dropped from the save, while
                // the row that exists only in A stays.
                Assert.DoesNotContain("<total>105</total>", saved);
                Assert.Contains("Exists Only In A", saved);
            }
        }

        [Fact]
        public void SingleDatasetFailsByTheStoredRuleOrWhenRowsComeBack()
        {
            int key = NewObject("Single " + Guid.NewGuid().ToString("N"), "Custom SQL");
            // Each run builds a new form whose txtTestID is this object's key, so a rule stored
            // with SetAttr between runs is in place for the next run.
            Func<string, int> run = query =>
            {
                using (var form = Form("Custom SQL", query, null))
                {
                    Field<Control>(form, "txtTestID").Text = key.ToString();
                    Call(form, "Execute_Compare", new string[0], 0);
                    return form.TestResult;
                }
            };
            const string twoRows = "select 1 as k union all select 2";
            // No settings are stored yet: no rows passes and two rows fail. Then "Lower than 3"
            // with two rows fails and "Greater than 5" with two rows passes.
            Assert.Equal(0, run("select 1 as k where 1 = 0"));
            Assert.Equal(1, run(twoRows));
            SetAttr(key, -1, "value", Settings(("mycheckbox", "on"), ("failWhen", "Lower"), ("failThan", "3")));
            Assert.Equal(1, run(twoRows));
            SetAttr(key, -1, "value", Settings(("mycheckbox", "on"), ("failWhen", "Greater"), ("failThan", "5")));
            Assert.Equal(0, run(twoRows));

            // A query that fails leaves its error row as the result.
            using (var form = Form("Custom SQL", "select * from NoSuchTable", null))
            {
                Call(form, "Execute_Compare", new string[0], 0);
                // The error is expected as the first row of A's preview, in a column named Error,
                // and it makes the test fail.
                var resultA = (DataTable)Field<DataGridView>(form, "PreviewA").DataSource;
                Assert.StartsWith("Message 102", resultA.Rows[0]["Error"].ToString());
                Assert.Equal(1, form.TestResult);
            }
        }

        // A minimal SMTP server: accepts every command and keeps the RCPT TO addresses and the messages' text.
        sealed class SmtpSink : IDisposable
        {
            /// <summary>
            /// Port 0 lets the operating system choose a free port, which Port reads from the
            /// listener once it has started.
            /// </summary>
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public readonly List<string> Recipients = new List<string>();
            public string Data = "";
            public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

            public SmtpSink()
            {
                listener.Start();
                // A background thread, so a sink that is still listening does not keep the test
                // process alive.
                new Thread(Serve) { IsBackground = true }.Start();
            }

            void Serve()
            {
                try
                {
                    // Clients are served one at a time on this single thread; each connection runs
                    // until QUIT or until the client closes it.
                    while (true)
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var reader = new StreamReader(stream);
                            var writer = new StreamWriter(stream) { NewLine = "\r\n", AutoFlush = true };
                            writer.WriteLine("220 sink");
                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                string command = line.ToUpperInvariant();
                                if (command.StartsWith("RCPT TO:")) lock (Recipients) Recipients.Add(line.Substring(8).Trim(' ', '<', '>'));
                                if (command == "DATA")
                                {
                                    writer.WriteLine("354 end with .");
                                    while ((line = reader.ReadLine()) != null && line != ".") lock (Recipients) Data += line + "\n";
                                }
                                writer.WriteLine(command == "QUIT" ? "221 bye" : "250 ok");
                                if (command == "QUIT") break;
                            }
                        }
                }
                catch (Exception) { }
            }

            public void Dispose() { listener.Stop(); }
        }
    }
}
