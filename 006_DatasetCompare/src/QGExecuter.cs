using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Windows.Forms;
using DatasetCompare;

namespace QGExecuter
{
    /// <summary>
    /// A window with one read-only grid filled from the repository by a query with at most one
    /// parameter.
    /// </summary>
    public class RepositoryGridForm : Form
    {
        protected DataGridView Grid = new DataGridView();

        protected RepositoryGridForm(string Caption, string SelectSQL, string ParameterName, object ParameterValue)
        {
            Text = Caption;
            Size = new Size(800, 450);
            Grid.Dock = DockStyle.Fill;
            Grid.ReadOnly = true;
            Grid.AllowUserToAddRows = false;
            Controls.Add(Grid);
            try
            {
                SqlDataAdapter da = new SqlDataAdapter(SelectSQL, new SqlConnection(ConfigurationSettings.AppSettings["RepConnectionString"]));
                if (ParameterName != null) da.SelectCommand.Parameters.AddWithValue(ParameterName, ParameterValue);
                DataTable dt = new DataTable("Objects");
                da.Fill(dt);
                Grid.DataSource = dt;
            }
            catch (Exception e)
            {
                WriteToLog Logger = new WriteToLog();
                Logger.AddRowToLog("QG_Executer", "OnError", Caption, e.Message, -1);
            }
        }
    }

    /// <summary>
    /// Lists the repository's datasources (objects with a connection string); a double-clicked
    /// row is the selected one.
    /// </summary>
    public class Object_Selection : RepositoryGridForm
    {
        public int SelectedObjectKey = -1;

        public Object_Selection()
            : base("Datasources", "SELECT DISTINCT o.ObjectKey, o.ObjectName, o.ObjectTypeName FROM Objects o INNER JOIN ObjectAttributes a ON a.ObjectKey = o.ObjectKey " +
                   "WHERE a.ObjectAttrName IN ('Connection String', 'ConnectionString') ORDER BY o.ObjectName", null, null)
        {
            Grid.CellDoubleClick += (sender, e) =>
            {
                if (e.RowIndex < 0) return;
                SelectedObjectKey = Convert.ToInt32(Grid.Rows[e.RowIndex].Cells["ObjectKey"].Value);
                DialogResult = DialogResult.OK;
            };
        }
    }

    /// <summary>
    /// Lists the logged runs of the test named by the file name in TestName (the window's caption
    /// holds the test file's path), latest first.
    /// </summary>
    public class TestHistory : RepositoryGridForm
    {
        public TestHistory(string TestName)
            : base("History: " + TestName, "SELECT l.LogKey, l.LastRun, l.TestFailed, l.ResultMessage FROM QualityGatesLog l INNER JOIN Objects o ON o.ObjectKey = l.ObjectKey " +
                   "WHERE o.ObjectName = @TestName ORDER BY l.LogKey DESC", "@TestName", System.IO.Path.GetFileNameWithoutExtension(TestName))
        {
        }
    }

    /// <summary>
    /// Lists the object's attributes in every environment.
    /// </summary>
    public class ObjectProperties : RepositoryGridForm
    {
        public ObjectProperties(int ObjectKey)
            : base("Properties: " + ObjectKey, "SELECT EnvironmentKey, ObjectAttrName, ObjectAttrValue FROM ObjectAttributes WHERE ObjectKey = @ObjectKey ORDER BY EnvironmentKey, ObjectAttrName",
                   "@ObjectKey", ObjectKey)
        {
        }
    }
}
