using System.Data.SqlClient;

// Runs its second argument on the connection string in its first (DatasetCompare starts it with
// the repository connection string and "exec dbo.Sp_App_RefreshDBStat").
static class Program
{
    static void Main(string[] args)
    {
        using (SqlConnection conn = new SqlConnection(args[0]))
        {
            conn.Open();
            SqlCommand cmd = new SqlCommand(args[1], conn);
            cmd.CommandTimeout = 0;
            cmd.ExecuteNonQuery();
        }
    }
}
