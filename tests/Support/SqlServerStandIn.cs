using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace QualityGates.Tests
{
    // Starts the SQL Server stand-in (out/SqlServer/SqlServer.dll) on a free port with a new data folder and
    // db/repository.sql loaded into QualityGates; the tests reach it with the real SqlClient.
    public sealed class SqlServerStandIn : IDisposable
    {
        Process process;
        string dataFolder;
        readonly StringBuilder log = new StringBuilder();

        public int Port { get; private set; }
        public string ConnectionString { get { return "Data Source=127.0.0.1," + Port + ";Initial Catalog=QualityGates;User ID=sa;Password=QualityGates1;"; } }

        public static SqlServerStandIn Start()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var db = new SqlServerStandIn { Port = ((IPEndPoint)listener.LocalEndpoint).Port };
            listener.Stop();
            db.dataFolder = Path.Combine(Path.GetTempPath(), "qg-sql-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(db.dataFolder);
            var info = new ProcessStartInfo("dotnet", string.Format("\"{0}\" --port {1} --data \"{2}\" --init QualityGates=\"{3}\"",
                Path.Combine(Programs.Out("SqlServer"), "SqlServer.dll"), db.Port, db.dataFolder, Path.Combine(Programs.Root, "db", "repository.sql")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            var listening = new ManualResetEvent(false);
            db.process = new Process { StartInfo = info };
            db.process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) listening.Set(); };
            db.process.ErrorDataReceived += (s, e) => { lock (db.log) db.log.AppendLine(e.Data); };
            db.process.Start();
            db.process.BeginOutputReadLine();
            db.process.BeginErrorReadLine();
            var started = Stopwatch.StartNew();
            while (!listening.WaitOne(100))
                if (db.process.HasExited || started.Elapsed.TotalSeconds > 60)
                {
                    db.Dispose();
                    throw new InvalidOperationException("The SQL Server stand-in did not start: " + db.log);
                }
            return db;
        }

        SqlCommand Command(SqlConnection connection, string sql, (string, object)[] parameters)
        {
            var command = new SqlCommand(sql, connection);
            foreach (var p in parameters)
                command.Parameters.AddWithValue(p.Item1, p.Item2 ?? DBNull.Value);
            return command;
        }

        public int Execute(string sql, params (string, object)[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                return Command(connection, sql, parameters).ExecuteNonQuery();
            }
        }

        public DataTable Query(string sql, params (string, object)[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                var table = new DataTable();
                new SqlDataAdapter(Command(connection, sql, parameters)).Fill(table);
                return table;
            }
        }

        public object Scalar(string sql, params (string, object)[] parameters)
        {
            using (var connection = new SqlConnection(ConnectionString))
            {
                connection.Open();
                return Command(connection, sql, parameters).ExecuteScalar();
            }
        }

        // An object's attribute as SP_App_SetObject_Attribute saves it; null when the object has none of that name.
        public string Attribute(int key, string name)
        {
            return Scalar("SELECT ObjectAttrValue FROM ObjectAttributes WHERE ObjectKey = @k AND ObjectAttrName = @n", ("@k", key), ("@n", name))?.ToString();
        }

        public void Dispose()
        {
            try { if (!process.HasExited) { process.Kill(); process.WaitForExit(5000); } } catch (InvalidOperationException) { }
            process.Dispose();
            try { Directory.Delete(dataFolder, true); } catch (IOException) { }
        }
    }
}
