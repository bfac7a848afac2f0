using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace DatasetCompare
{
    partial class QualityGateDefinitionForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.SuspendLayout();
            // menuStrip1
            this.fileToolStripMenuItem.Text = "File";
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { this.openToolStripMenuItem, this.saveToolStripMenuItem, this.saveAsToolStripMenuItem });
            this.openToolStripMenuItem.Text = "Open...";
            this.saveToolStripMenuItem.Text = "Save";
            this.saveAsToolStripMenuItem.Text = "Save As...";
            this.repositoryToolStripMenuItem.Text = "Repository";
            this.repositoryToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { this.connectToRepositoryToolStripMenuItem, this.saveToolStripMenuItem1, this.showHistoryToolStripMenuItem });
            this.connectToRepositoryToolStripMenuItem.Text = "Connect to repository";
            this.saveToolStripMenuItem1.Text = "Save";
            this.showHistoryToolStripMenuItem.Text = "Show history";
            this.compareToolStripMenuItem.Text = "Compare";
            this.compareToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] { this.executeCompareToolStripMenuItem, this.compareAndSaveToLogToolStripMenuItem, this.compareWithJoinToolStripMenuItem });
            this.executeCompareToolStripMenuItem.Text = "Execute compare";
            this.compareAndSaveToLogToolStripMenuItem.Text = "Compare and save to log";
            this.compareWithJoinToolStripMenuItem.Text = "Compare with join";
            this.menuStrip1.Items.AddRange(new ToolStripItem[] { this.fileToolStripMenuItem, this.repositoryToolStripMenuItem, this.compareToolStripMenuItem });
            this.openToolStripMenuItem.Click += new System.EventHandler(this.openToolStripMenuItem_Click);
            this.saveToolStripMenuItem.Click += new System.EventHandler(this.saveToolStripMenuItem_Click);
            this.saveAsToolStripMenuItem.Click += new System.EventHandler(this.saveAsToolStripMenuItem_Click);
            this.connectToRepositoryToolStripMenuItem.Click += new System.EventHandler(this.connectToRepositoryToolStripMenuItem_Click);
            this.saveToolStripMenuItem1.Click += new System.EventHandler(this.saveToolStripMenuItem1_Click);
            this.showHistoryToolStripMenuItem.Click += new System.EventHandler(this.showHistoryToolStripMenuItem_Click);
            this.executeCompareToolStripMenuItem.Click += new System.EventHandler(this.executeCompareToolStripMenuItem_Click);
            this.compareAndSaveToLogToolStripMenuItem.Click += new System.EventHandler(this.compareAndSaveToLogToolStripMenuItem_Click);
            this.compareWithJoinToolStripMenuItem.Click += new System.EventHandler(this.compareWithJoinToolStripMenuItem_Click);
            this.menuStrip1.ItemClicked += new ToolStripItemClickedEventHandler(this.menuStrip1_ItemClicked);
            // test header
            Place(this, this.btnSelectTest, "Select Test", 10, 45, 100, 23);
            this.btnSelectTest.Visible = false;
            Place(this, this.tvQualityGatesTree, null, 10, 68, 10, 10);
            this.tvQualityGatesTree.Visible = false;
            Place(this, this.btkLoadTest, "Load Test", 10, 68, 80, 23);
            this.btkLoadTest.Visible = false;
            Field(this, this.txtTestID, "Test ID", 120, 30, 70);
            Field(this, this.txtTestType, "Test Type", 200, 30, 150);
            Field(this, this.txtName, "Name", 360, 30, 250);
            Field(this, this.txtEnvKey, "Env. key", 620, 30, 70);
            Field(this, this.txtCommandLine, "Command Line", 700, 30, 280);
            Place(this, this.rbRBR, "Single dataset", 990, 30, 120, 20);
            Place(this, this.rbRBRFBF, "Compare A to B", 990, 52, 120, 20);
            Place(this, this.btnProperties, "Properties", 1110, 30, 78, 23);
            Place(this, this.btnTestHistory, "History", 1110, 56, 78, 23);
            Place(this, this.btnDatasources, "Datasources", 1192, 30, 84, 23);
            Place(this, this.ExecuteSnap, "Execute", 1192, 56, 84, 23);
            // datasets
            Place(this, this.tabDatasets, null, 10, 85, 620, 425);
            this.tabDatasets.TabPages.AddRange(new TabPage[] { this.DSPageA, this.DSPageB });
            this.DSPageA.Text = "Dataset A";
            this.DSPageB.Text = "Dataset B";
            DatasetBox(this.DSPageA, this.LeftDataset, "Dataset A", this.CmbProviderA, this.txtConnNameDsA, this.DatasourceAKey, this.frienldyNameFileA, this.ConnA, this.QueryA, this.txtNonQueryA,
                this.txtTopFilterA, this.txtLastRunA, this.txtDurationA, this.txtRowsA, this.txtColumnsA, this.Variable_A);
            DatasetBox(this.DSPageB, this.DatasetB, "Dataset B", this.CmbProviderB, this.txtConnNameDsB, this.DatasourceBKey, this.frienldyNameFileB, this.ConnB, this.QueryB, this.txtNonQueryB,
                this.txtTopFilterB, this.txtLastRunB, this.txtDurationB, this.txtRowsB, this.txtColumnsB, this.Variable_B);
            Place(this.LeftDataset, this.chkLoadLastADataset, "Load last A dataset from log", 450, 257, 140, 30);
            Place(this.DatasetB, this.btnFillB, "Fill B", 450, 257, 65, 23);
            Place(this.LeftDataset, this.btnFillLastAlog, "Fill last A", 450, 345, 70, 23);
            this.btnFillLastAlog.Enabled = false;
            this.DSPageB.Click += new System.EventHandler(this.DSPageB_Click);
            this.LeftDataset.Enter += new System.EventHandler(this.LeftDataset_Enter);
            this.DatasetB.Enter += new System.EventHandler(this.DatasetB_Enter);
            this.txtNonQueryA.GotFocus += new System.EventHandler(this.txtNonQueryA_GotFocus);
            this.txtNonQueryA.LostFocus += new System.EventHandler(this.txtNonQueryA_LostFocus);
            this.txtNonQueryB.GotFocus += new System.EventHandler(this.txtNonQueryB_GotFocus);
            this.txtNonQueryB.LostFocus += new System.EventHandler(this.txtNonQueryB_LostFocus);
            this.CmbProviderA.SelectedIndexChanged += new System.EventHandler(this.CmbProviderA_SelectedIndexChanged);
            this.chkLoadLastADataset.CheckedChanged += new System.EventHandler(this.chkLoadLastADataset_CheckedChanged);
            this.btnFillLastAlog.Click += new System.EventHandler(this.btnFillLastAlog_Click);
            this.btnFillB.Click += new System.EventHandler(this.btnFillLastAlog_Click);
            // compare settings and counters
            Place(this, this.groupBox2, "Compare", 640, 85, 630, 425);
            Field(this.groupBox2, this.txtSame, "Pass OK", 10, 20, 80);
            Field(this.groupBox2, this.txtDiff, "Different", 97, 20, 80);
            Field(this.groupBox2, this.txtAonly, "Only in A", 184, 20, 80);
            Field(this.groupBox2, this.txtBonly, "Only in B", 271, 20, 80);
            Field(this.groupBox2, this.txtNumOfJoins, "Joins", 358, 20, 80);
            Field(this.groupBox2, this.txtIncempatibleRows, "Bad rows", 445, 20, 80);
            Field(this.groupBox2, this.txtincompatibleValues, "Bad values", 532, 20, 88);
            Field(this.groupBox2, this.txtMinDiffPercent, "Min diff %", 10, 62, 95);
            Field(this.groupBox2, this.txtMaxDiffPercent, "Max diff %", 112, 62, 95);
            Field(this.groupBox2, this.txtDurationCompAtoBPerc, "Duration", 214, 62, 95);
            Field(this.groupBox2, this.txtDurationToGetLog, "Duration of log", 316, 62, 95);
            Field(this.groupBox2, this.NumericCompareRatio, "Compare ratio", 418, 62, 95);
            Field(this.groupBox2, this.cmbCSFixOrPercent, "Fix or Percent", 520, 62, 100);
            Place(this.groupBox2, this.chkCompareAtoB, "Compare A to B", 10, 105, 200, 20);
            Place(this.groupBox2, this.chkCompareAtoBPercent, "Compare A to B by percent", 215, 105, 200, 20);
            Place(this.groupBox2, this.chkSameAsPrevLogAtoB, "Same as previous log", 420, 105, 200, 20);
            Place(this.groupBox2, this.showDiffResult, "Show different", 10, 130, 150, 20);
            Place(this.groupBox2, this.showSuccResult, "Show passed", 165, 130, 150, 20);
            Place(this.groupBox2, this.showExistsInBAndNotInA, "Show only in B", 320, 130, 150, 20);
            Place(this.groupBox2, this.showExistInAAndNotInB, "Show only in A", 475, 130, 150, 20);
            Field(this.groupBox2, this.OnFailureTextbox, null, 10, 160, 95, this.label46);
            Field(this.groupBox2, this.logToTableName, "Log to table", 112, 160, 95);
            Field(this.groupBox2, this.logToTableConnectionID, "Log connection", 214, 160, 95);
            Field(this.groupBox2, this.logTableCheckBox, "Log to table on", 316, 160, 95);
            Field(this.groupBox2, this.disableCheckBox, "Disabled", 418, 160, 95);
            Field(this.groupBox2, this.sameDatasourceExecuteOnServerCheckbox, null, 520, 160, 100, this.sameDatasource);
            this.label46.Text = "On failure";
            this.sameDatasource.Text = "Same datasource";
            Field(this.groupBox2, this.txtNotes, null, 10, 205, 610, this.label43);
            this.label43.Text = "Notes";
            this.txtNotes.Multiline = true;
            this.txtNotes.Height = 200;
            this.groupBox2.Enter += new System.EventHandler(this.groupBox2_Enter);
            this.label43.Click += new System.EventHandler(this.label43_Click);
            this.label46.Click += new System.EventHandler(this.label46_Click);
            this.sameDatasource.Click += new System.EventHandler(this.sameDatasource_Click);
            // previews and results
            Place(this, this.PreviewLastLog, null, 10, 515, 1260, 335);
            this.PreviewLastLog.TabPages.AddRange(new TabPage[] { this.PreviewPageA, this.PreviewPageB, this.PreviewPageLastLogA, this.PreviewPageDiff, this.PreviewPageDiffPercent });
            int page = 0;
            foreach (var grid in new DataGridView[] { this.PreviewA, this.PreviewB, this.PreviewLastLogA, this.DiffRowsAtoB, this.DiffRowsAtoBPercent })
            {
                TabPage tab = this.PreviewLastLog.TabPages[page++];
                tab.Text = new string[] { "Preview A", "Preview B", "Last log A", "Different rows", "Different columns" }[page - 1];
                grid.Dock = DockStyle.Fill;
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                tab.Controls.Add(grid);
            }
            this.PreviewLastLogA.Visible = false;
            this.PreviewA.CellContentClick += new DataGridViewCellEventHandler(this.PreviewA_CellContentClick);
            // buttons, tree and background work
            this.btnSelectTest.Click += new System.EventHandler(this.btnSelectTest_Click);
            this.btkLoadTest.Click += new System.EventHandler(this.btkLoadTest_Click);
            this.btnProperties.Click += new System.EventHandler(this.btnProperties_Click);
            this.btnTestHistory.Click += new System.EventHandler(this.btnTestHistory_Click);
            this.btnDatasources.Click += new System.EventHandler(this.btnDatasources_Click);
            this.ExecuteSnap.Click += new System.EventHandler(this.ExecuteSnap_Click);
            this.tvQualityGatesTree.AfterSelect += new TreeViewEventHandler(this.tvQualityGatesTree_AfterSelect);
            this.backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(this.backgroundWorker1_DoWork_1);
            this.CmbProviderA.Items.AddRange(new object[] { "MSOLAP", "SQLOLEDB", "OLEDB (Oracle,MySQL,Other)" });
            this.CmbProviderB.Items.AddRange(new object[] { "MSOLAP", "SQLOLEDB", "OLEDB (Oracle,MySQL,Other)" });
            // QualityGateDefinitionForm
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.ClientSize = new Size(1280, 860);
            this.Text = "DatasetCompare";
            foreach (FieldInfo field in typeof(QualityGateDefinitionForm).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
            {
                if (field.GetValue(this) is Control) { ((Control)field.GetValue(this)).Name = field.Name; }
            }
            this.tvQualityGatesTree.BringToFront();
            this.btkLoadTest.BringToFront();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private static void Place(Control parent, Control control, string text, int x, int y, int width, int height)
        {
            if (text != null) control.Text = text;
            control.Location = new Point(x, y);
            control.Size = new Size(width, height);
            parent.Controls.Add(control);
        }

        /// <summary>
        /// A text box with its caption label above it.
        /// </summary>
        private static void Field(Control parent, TextBox box, string caption, int x, int y, int width, Label label = null)
        {
            Place(parent, label ?? new Label(), caption, x, y, width, 15);
            Place(parent, box, null, x, y + 15, width, 20);
        }

        private static void DatasetBox(TabPage page, GroupBox box, string caption, ComboBox provider, TextBox connName, TextBox datasourceKey, TextBox friendlyName,
            TextBox conn, TextBox query, TextBox nonQuery, TextBox topFilter, TextBox lastRun, TextBox duration, TextBox rows, TextBox columns, TextBox variable)
        {
            box.Text = caption;
            box.Dock = DockStyle.Fill;
            page.Controls.Add(box);
            provider.DropDownStyle = ComboBoxStyle.DropDownList;
            Place(box, new Label(), "Provider", 10, 20, 200, 15);
            Place(box, provider, null, 10, 35, 200, 21);
            Field(box, connName, "Connection name", 220, 20, 150);
            Field(box, datasourceKey, "Datasource", 380, 20, 60);
            Field(box, friendlyName, "Friendly name", 450, 20, 140);
            Field(box, conn, "Connection String", 10, 60, 580);
            Field(box, query, "Query", 10, 100, 580);
            query.Multiline = true;
            query.ScrollBars = ScrollBars.Vertical;
            query.Height = 120;
            Field(box, nonQuery, "Clear cache command", 10, 240, 432);
            nonQuery.Multiline = true;
            nonQuery.Height = 29;
            Field(box, topFilter, "Top", 10, 300, 80);
            Field(box, lastRun, "Last run", 97, 300, 140);
            Field(box, duration, "Duration", 244, 300, 80);
            Field(box, rows, "Rows", 331, 300, 80);
            Field(box, columns, "Columns", 418, 300, 80);
            Field(box, variable, "Variable", 505, 300, 85);
        }

        #endregion

        private MenuStrip menuStrip1 = new MenuStrip();
        private ToolStripMenuItem fileToolStripMenuItem = new ToolStripMenuItem(), openToolStripMenuItem = new ToolStripMenuItem(), saveToolStripMenuItem = new ToolStripMenuItem(),
            saveAsToolStripMenuItem = new ToolStripMenuItem(), repositoryToolStripMenuItem = new ToolStripMenuItem(), connectToRepositoryToolStripMenuItem = new ToolStripMenuItem(),
            saveToolStripMenuItem1 = new ToolStripMenuItem(), showHistoryToolStripMenuItem = new ToolStripMenuItem(), compareToolStripMenuItem = new ToolStripMenuItem(),
            executeCompareToolStripMenuItem = new ToolStripMenuItem(), compareAndSaveToLogToolStripMenuItem = new ToolStripMenuItem(), compareWithJoinToolStripMenuItem = new ToolStripMenuItem();
        private OpenFileDialog openFileDialog1 = new OpenFileDialog();
        private SaveFileDialog saveFileDialog1 = new SaveFileDialog();
        private System.ComponentModel.BackgroundWorker backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
        private TreeView tvQualityGatesTree = new TreeView();
        private Button btnSelectTest = new Button(), btkLoadTest = new Button(), btnProperties = new Button(), btnTestHistory = new Button(), btnDatasources = new Button(),
            ExecuteSnap = new Button(), btnFillB = new Button(), btnFillLastAlog = new Button();
        private RadioButton rbRBR = new RadioButton(), rbRBRFBF = new RadioButton();
        private TabControl tabDatasets = new TabControl(), PreviewLastLog = new TabControl();
        private TabPage DSPageA = new TabPage(), DSPageB = new TabPage(), PreviewPageA = new TabPage(), PreviewPageB = new TabPage(), PreviewPageLastLogA = new TabPage(),
            PreviewPageDiff = new TabPage(), PreviewPageDiffPercent = new TabPage();
        private GroupBox LeftDataset = new GroupBox(), DatasetB = new GroupBox(), groupBox2 = new GroupBox();
        private Label label43 = new Label(), label46 = new Label(), sameDatasource = new Label();
        private ComboBox CmbProviderA = new ComboBox(), CmbProviderB = new ComboBox();
        private CheckBox chkLoadLastADataset = new CheckBox(), chkSameAsPrevLogAtoB = new CheckBox(), chkCompareAtoB = new CheckBox(), chkCompareAtoBPercent = new CheckBox(),
            showDiffResult = new CheckBox(), showSuccResult = new CheckBox(), showExistsInBAndNotInA = new CheckBox(), showExistInAAndNotInB = new CheckBox();
        private DataGridView PreviewA = new DataGridView(), PreviewB = new DataGridView(), PreviewLastLogA = new DataGridView(), DiffRowsAtoB = new DataGridView(),
            DiffRowsAtoBPercent = new DataGridView();
        private TextBox ConnA = new TextBox(), ConnB = new TextBox(), QueryA = new TextBox(), QueryB = new TextBox(), txtTestID = new TextBox(), txtTestType = new TextBox(),
            txtName = new TextBox(), txtEnvKey = new TextBox(), txtTopFilterA = new TextBox(), txtTopFilterB = new TextBox(), txtLastRunA = new TextBox(), txtLastRunB = new TextBox(),
            txtDurationA = new TextBox(), txtDurationB = new TextBox(), txtRowsA = new TextBox(), txtRowsB = new TextBox(), txtColumnsA = new TextBox(), txtColumnsB = new TextBox(),
            txtNonQueryA = new TextBox(), txtNonQueryB = new TextBox(), txtSame = new TextBox(), txtDiff = new TextBox(), txtAonly = new TextBox(), txtBonly = new TextBox(),
            txtNumOfJoins = new TextBox(), txtNotes = new TextBox(), txtCommandLine = new TextBox(), txtConnNameDsA = new TextBox(), txtConnNameDsB = new TextBox(),
            txtDurationCompAtoBPerc = new TextBox(), txtDurationToGetLog = new TextBox(), txtIncempatibleRows = new TextBox(), txtincompatibleValues = new TextBox(),
            txtMinDiffPercent = new TextBox(), txtMaxDiffPercent = new TextBox(), NumericCompareRatio = new TextBox(), Variable_A = new TextBox(), Variable_B = new TextBox(),
            OnFailureTextbox = new TextBox(), DatasourceAKey = new TextBox(), DatasourceBKey = new TextBox(), frienldyNameFileA = new TextBox(), frienldyNameFileB = new TextBox(),
            logToTableName = new TextBox(), logToTableConnectionID = new TextBox(), logTableCheckBox = new TextBox(), disableCheckBox = new TextBox(),
            sameDatasourceExecuteOnServerCheckbox = new TextBox(), cmbCSFixOrPercent = new TextBox();
    }
}
