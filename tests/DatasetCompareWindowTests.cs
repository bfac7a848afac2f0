using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DatasetCompare;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QualityGates.Tests
{
    // DatasetCompare (006): the test-definition window, built in-process on the SQL Server stand-in.
    [Collection("DatasetCompare forms")] // Mono builds its file dialogs' shared folder list unlocked: one form at a time.
    public class DatasetCompareWindowTests : DatasetCompareTestBase, IClassFixture<DatasetCompareRepository>
    {
        public DatasetCompareWindowTests(DatasetCompareRepository repository) : base(repository) { }

        static string Text(object form, string name) { return Field<Control>(form, name).Text; }

        // A Compare Tables test: A's datasource has a connection for environment 3, B's only the shared one (-1).
        int StoredTest(string value)
        {
            string name = Guid.NewGuid().ToString("N");
            // Datasource A has rows for both environment 3 and -1, so loading for environment 3
            // shows which of the two wins.
            int a = NewObject("A " + name, "Datasource", (3, "Connection String", "Provider=SQLOLEDB;Data Source=env3"), (-1, "Connection String", "Provider=SQLOLEDB;Data Source=shared"));
            int b = NewObject("B " + name, "Datasource", (-1, "Connection String", "Provider=SQLOLEDB;Data Source=sharedB"));
            return NewObject("Test " + name, "Compare Tables", (-1, "value", value.Replace("#A#", a.ToString()).Replace("#B#", b.ToString())));
        }

        /// <summary>
        /// No top filter is stored for A; the load test expects 1000 there. The two group-by names
        /// k and d are expected to show as 2 joins, and the empty showSuccResultHidden as an
        /// unchecked box.
        /// </summary>
        const string Settings = "<NewDataSet><Table1><QG_ConnectionObjectKey_DatasetA>#A#</QG_ConnectionObjectKey_DatasetA>" +
            "<QG_ConnectionObjectKey_DatasetB>#B#</QG_ConnectionObjectKey_DatasetB><QG_GeneratedQuery_DatasetA>select k, v from A</QG_GeneratedQuery_DatasetA>" +
            "<QG_GeneratedQuery_DatasetB>select k, v from B</QG_GeneratedQuery_DatasetB><QG_TopFilter_DatasetB>50</QG_TopFilter_DatasetB><QG_CS_Ratio>5</QG_CS_Ratio>" +
            "<cmbCSFixOrPercent>Fixed</cmbCSFixOrPercent><showSuccResultHidden></showSuccResultHidden><Variable_A>stored</Variable_A>" +
            "<groupByGridStoreCheckSumHidden>[{\"name\":\"k\"},{\"name\":\"d\"}]</groupByGridStoreCheckSumHidden></Table1></NewDataSet>";

        [Fact]
        public void LoadingAStoredTestFillsTheWindowWithItsSettingsAndTheEnvironmentsConnections()
        {
            int test = StoredTest(Settings);
            using (var form = Window())
            {
                // The fourth argument is expected to replace the stored Variable_A "stored" with "
                // on the line", and to be recorded as variableAUILastRun.
                Call(form, "LoadTestIntoGUI", test, 3, new[] { test.ToString(), "UI", "3", "SpaceReplaceon the lineReplaceEmpty" });
                Assert.Equal(new[] { test.ToString(), "Compare Tables", "select k, v from A", "select k, v from B", "1000", "50", "5", "Fixed", "2", " on the line", "3" },
                    new[] { "txtTestID", "txtTestType", "QueryA", "QueryB", "txtTopFilterA", "txtTopFilterB", "NumericCompareRatio", "cmbCSFixOrPercent", "txtNumOfJoins", "Variable_A", "txtEnvKey" }
                    .Select(n => Text(form, n)));
                // A takes its environment 3 connection over the shared one; B, with no row for
                // environment 3, falls back to its shared (-1) connection.
                Assert.Equal("Provider=SQLOLEDB;Data Source=env3", Text(form, "ConnA"));
                Assert.Equal("Provider=SQLOLEDB;Data Source=sharedB", Text(form, "ConnB"));
                Assert.Equal("OLEDB (Oracle,MySQL,Other)", Field<ComboBox>(form, "CmbProviderA").SelectedItem);
                Assert.True(Field<RadioButton>(form, "rbRBRFBF").Checked);
                Assert.False(Field<CheckBox>(form, "showSuccResult").Checked);
                Assert.True(Field<CheckBox>(form, "showDiffResult").Checked);
                Assert.Equal(" on the line", db.Scalar("select ObjectAttrValue from ObjectAttributes where ObjectKey = @k and ObjectAttrName = 'variableAUILastRun'", ("@k", test)));
            }
        }

        [Fact]
        public void ATestFileKeepsEveryFieldAndIsTheFormOfTheStoredSettings()
        {
            string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".qat");
            int test = StoredTest(Settings);
            try
            {
                using (var saved = Window())
                using (var opened = Window())
                {
                    Call(saved, "LoadTestIntoGUI", test, 3, new[] { test.ToString(), "UI", "3" });
                    // These changes are made after loading, so the reopened window can only match
                    // them if they went into the file.
                    Field<CheckBox>(saved, "showExistInAAndNotInB").Checked = false;
                    Field<ComboBox>(saved, "CmbProviderB").SelectedIndex = 1;
                    Field<Control>(saved, "txtSame").Text = "7";
                    Call(saved, "SaveFile", file);
                    Call(opened, "ReloadForm", file);
                    // Every field that TestFileFields lists must come back with the same text, and
                    // check boxes with the same checked state.
                    foreach (var field in ((Dictionary<string, Control>)Call(saved, "TestFileFields")).Values)
                    {
                        var copy = Field<Control>(opened, field.Name);
                        Assert.True(field.Text == copy.Text, field.Name + ": " + field.Text + " / " + copy.Text);
                        if (field is CheckBox) Assert.Equal(((CheckBox)field).Checked, ((CheckBox)copy).Checked);
                    }
                    // The counter set to 7 is expected to come back empty, so counters are not
                    // part of the file.
                    Assert.Equal("", Text(opened, "txtSame"));
                    Assert.True(Field<RadioButton>(opened, "rbRBRFBF").Checked);
                    // The radio choice is saved again with the other button, so both states make
                    // the round trip.
                    Field<RadioButton>(saved, "rbRBR").Checked = true;
                    Call(saved, "SaveFile", file);
                    Call(opened, "ReloadForm", file);
                    Assert.True(Field<RadioButton>(opened, "rbRBR").Checked);
                }
                // The file, stored as a test's settings, loads as that test.
                int stored = NewObject("From file " + Guid.NewGuid().ToString("N"), "Custom SQL", (-1, "value", File.ReadAllText(file)));
                using (var form = Window())
                {
                    Call(form, "LoadTestIntoGUI", stored, 3, new[] { stored.ToString(), "UI", "3" });
                    Assert.Equal(new[] { "select k, v from A", "50", "Provider=SQLOLEDB;Data Source=env3", "Fixed" },
                        new[] { "QueryA", "txtTopFilterB", "ConnA", "cmbCSFixOrPercent" }.Select(n => Text(form, n)));
                    Assert.False(Field<CheckBox>(form, "showExistInAAndNotInB").Checked);
                }
            }
            finally { File.Delete(file); }
        }

        [Fact]
        public void DatasetBRunsOnConnectionBOrOnConnectionAWhenTheTestHasNoB()
        {
            using (var form = Window())
            {
                // Fill B, on the Dataset B page of the shown window.
                form.Show();
                Field<TabControl>(form, "tabDatasets").SelectedTab = Field<TabPage>(form, "DSPageB");
                // Each call clicks Fill B and returns the DataTable bound to B's preview.
                Func<DataTable> fillB = () => { Field<Button>(form, "btnFillB").PerformClick(); return (DataTable)Field<DataGridView>(form, "PreviewB").DataSource; };
                Field<Control>(form, "ConnA").Text = db.ConnectionString;
                Field<Control>(form, "QueryB").Text = "select 1 as k union all select 2 union all select 3";
                // With a top filter of 2, the preview holds 2 rows while txtRowsB is expected to
                // report all 3 rows; ConnB is still empty here, so B runs on ConnA.
                Field<Control>(form, "txtTopFilterB").Text = "2";
                Field<ComboBox>(form, "CmbProviderA").SelectedIndex = 1;
                Field<ComboBox>(form, "CmbProviderB").SelectedIndex = 1;
                Assert.Equal(2, fillB().Rows.Count);
                Assert.Equal(new[] { "3", "1" }, new[] { Text(form, "txtRowsB"), Text(form, "txtColumnsB") });
                Assert.NotEqual("", Text(form, "txtLastRunB"));

                // With a connection B, A's (here unreachable) is not used.
                Field<Control>(form, "ConnA").Text = "Data Source=127.0.0.1,1;Connect Timeout=2;User ID=sa;Password=x;";
                Assert.True(fillB().Columns.Contains("Error"));
                Field<Control>(form, "ConnB").Text = db.ConnectionString;
                Assert.Equal(2, fillB().Rows.Count);
                Assert.Equal("3", Text(form, "txtRowsB"));
            }
        }

        // Saving a Compare Tables result as the batch run does: with no grids bound, with a diff whose rows came
        // unchanged from a database and its passed rows hidden, and with a counter that is no number.
        [Fact]
        public void SavingAResultSavesWhatItHasAndLaysOutTheDiffOrTheError()
        {
            int test = NewObject("Save " + Guid.NewGuid().ToString("N"), "Compare Tables");
            Func<string, string> attr = n => Convert.ToString(db.Scalar("select ObjectAttrValue from ObjectAttributes where ObjectKey = @k and ObjectAttrName = @n", ("@k", test), ("@n", n)));
            var diff = new DataTable();
            // Columns and rows are laid out like the form's own diff: each child names its
            // parent's _id in _parent, and only parent rows carry a compare result.
            foreach (var name in "Key,Different Columns,Row Number,InternalKey,InternalIsLeaf,_id,_parent,InternalRowType,InternalCompareResult,v".Split(','))
                diff.Columns.Add(name);
            diff.Rows.Add("1", "", "", "", "", "1", "", "", "Pass OK", "");
            diff.Rows.Add("", "", "", "", "", "1A", "1", "", "", "10");
            diff.Rows.Add("2", "", "", "", "", "2", "", "", "Different", "");
            diff.Rows.Add("", "", "", "", "", "2A", "2", "", "", "twenty-five characters...");
            diff.AcceptChanges();
            using (var form = Window())
            {
                Field<Control>(form, "txtTestID").Text = test.ToString();
                Field<Control>(form, "txtTestType").Text = "Compare Tables";
                Field<Control>(form, "txtSame").Text = "4";
                Field<Control>(form, "txtDiff").Text = "1";
                // No grid is bound yet; the counters alone are saved, and txtDiff is expected
                // under txtIncempatibleRows.
                Call(form, "SaveToRepository", new object[] { new string[0] });
                Assert.Equal(new[] { "4", "1" }, new[] { attr("txtPassOK"), attr("txtIncempatibleRows") });

                Field<CheckBox>(form, "showSuccResult").Checked = false;
                Field<CheckBox>(form, "showDiffResult").Checked = true;
                Field<DataGridView>(form, "DiffRowsAtoB").DataSource = diff;
                Call(form, "SaveToRepository", new object[] { new string[0] });
                // Element 1 of the saved JSON is taken as the column list; the tenth column, v, is
                // expected to be 150 wide.
                var columns = JArray.Parse(attr("DiffRowsAtoBcolumns"))[1];
                Assert.Equal(new object[] { "Key", "v", 150 }, new object[] { (string)columns[0]["id"], (string)columns[9]["id"], (int)columns[9]["width"] });

                // A counter that is not a number is expected to turn the saved columns into a
                // single Error column whose header starts "Message 109: ".
                Field<Control>(form, "txtDiff").Text = "x";
                Call(form, "SaveToRepository", new object[] { new string[0] });
                var error = JArray.Parse(attr("DiffRowsAtoBcolumns"))[1].Single();
                Assert.Equal("Error", (string)error["id"]);
                Assert.StartsWith("Message 109: ", (string)error["header"]);
            }
        }

        [Fact]
        public void TheBackgroundFillRunsTheQueryItIsStartedWith()
        {
            int test = NewObject("Background " + Guid.NewGuid().ToString("N"), "Data Validation");
            using (var form = Window())
            {
                var worker = Field<BackgroundWorker>(form, "backgroundWorker1");
                // A query that leaves a mark: the fill's own result goes nowhere.
                worker.RunWorkerAsync(Activator.CreateInstance(typeof(QualityGateDefinitionForm).Assembly.GetType("DatasetCompare.LogParams"),
                    "update Objects set ObjectName = 'Filled' where ObjectKey = " + test, db.ConnectionString, "SQLOLEDB", test, "DV", "T"));
                // Waits up to 100 times 100 ms, pumping messages meanwhile so the worker's
                // completion events, which are raised on this thread, can run.
                for (int i = 0; i < 100 && worker.IsBusy; i++) { System.Threading.Thread.Sleep(100); Application.DoEvents(); }
                Assert.Equal("Filled", db.Scalar("select ObjectName from Objects where ObjectKey = @k", ("@k", test)));
            }
        }

        // The test tree's bitmap nodes, added as AddRootsToTree adds one per Resources\*.bmp, carry no object key.
        [Fact]
        public void SelectingABitmapNodeOfTheTestTreeFetchesNothing()
        {
            using (var form = Window())
            {
                form.Show();
                // Runs the Select Test button's handler to fill the tree, with the form itself as
                // the sender.
                Call(form, "btnSelectTest_Click", form, EventArgs.Empty);
                var tree = Field<TreeView>(form, "tvQualityGatesTree");
                // The node's key is null and its text and image are the file name, like one bitmap
                // node; selecting it should fetch no children.
                var bitmap = tree.Nodes.Add(null, "blank.bmp", "blank.bmp", "blank.bmp");
                tree.SelectedNode = bitmap;
                Assert.Equal(0, bitmap.Nodes.Count);
            }
        }

        // History reads the repository from the program's settings, so the window runs in a domain whose config names the stand-in.
        [Fact]
        public void HistoryButtonListsTheRunsOfTheOpenTestNewestFirst()
        {
            string name = "History " + Guid.NewGuid().ToString("N");
            int test = NewObject(name, "Compare Tables", (-1, "value", Settings.Replace("#A#", "-1").Replace("#B#", "-1")));
            // Two log rows for the test, failed and then passed; newest first, the history grid is
            // expected to show 0 and then 1.
            db.Execute("insert into QualityGatesLog (ObjectKey, LastRun, TestFailed) values (@k, getdate(), '1')", ("@k", test));
            db.Execute("insert into QualityGatesLog (ObjectKey, LastRun, TestFailed) values (@k, getdate(), '0')", ("@k", test));
            string config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings><add key=\"RepConnectionString\" value=\"" + db.ConnectionString + "\"/></appSettings></configuration>");
            var domain = AppDomain.CreateDomain(name, null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The window is created in the new domain and only the returned string array comes
                // back across the boundary.
                var window = (HistoryWindow)domain.CreateInstanceAndUnwrap(typeof(HistoryWindow).Assembly.FullName, typeof(HistoryWindow).FullName);
                string file = Path.Combine(Path.GetTempPath(), name + ".qat");
                Assert.Equal(new[] { "History: " + file, "0", "1" }, window.ClickHistory(test, file));
            }
            finally
            {
                // Unloading the domain discards its forms and settings before the temporary config
                // file is deleted.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }
    }

    // The window on a stored test whose file is open (its caption), as after File > Open; History pressed, the history window's caption and TestFailed column.
    public class HistoryWindow : MarshalByRefObject
    {
        public string[] ClickHistory(int test, string file)
        {
            var shown = new List<string>();
            // The Windows Forms timer ticks through the thread's message loop, so its tick can
            // only run while the click below is still pumping messages; it stops itself first so
            // it handles one tick.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                timer.Stop();
                foreach (var history in Application.OpenForms.OfType<QGExecuter.TestHistory>().ToList())
                {
                    shown.Add(history.Text);
                    // Single expects exactly one grid on the history window; each row's TestFailed
                    // cell value is added after the caption.
                    shown.AddRange(history.Controls.OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Select(r => r.Cells["TestFailed"].Value.ToString()));
                    history.Close();
                }
            };
            using (var form = new QualityGateDefinitionForm(new[] { test.ToString(), "UI", "3" }))
            {
                form.Text = file;
                form.Show();
                timer.Start();
                ((Button)form.Controls.Find("btnTestHistory", true).Single()).PerformClick();
            }
            return shown.ToArray();
        }
    }
}
