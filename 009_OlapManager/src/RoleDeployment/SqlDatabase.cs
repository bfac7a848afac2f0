using System.Data;
using System.Data.OleDb;

namespace Olap_Manager.Platform.RolePlay
{
	/// <summary>
	/// Reads the repository for role deployment over OLE DB: a query or a stored procedure with its
	/// parameters, returned as a DataSet.
	/// </summary>
	public class SqlDatabase
	{
		private string ConnectionString = string.Empty;
		public SqlDatabase(string SqlConnString)
		{
			ConnectionString = SqlConnString;
		}

		public DataSet FillDataset(string CommandText, CommandType CommandType)
		{
			return FillDataset(CommandText, CommandType, null);
		}

		public DataSet FillDataset(string CommandText, CommandType CommandType, OleDbParameter[] CommandParameters)
		{
			DataSet ds = new DataSet();
			using (OleDbConnection Conn = new OleDbConnection(ConnectionString))
			{
				OleDbCommand Cmd = new OleDbCommand(CommandText, Conn);
				Cmd.CommandType = CommandType;
				if (CommandParameters != null)
				{
					foreach (OleDbParameter Parm in CommandParameters)
					{
						Cmd.Parameters.Add(Parm);
					}
				}
				OleDbDataAdapter da = new OleDbDataAdapter(Cmd);
				da.Fill(ds);
			}
			return ds;
		}
	}
}
