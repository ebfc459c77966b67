// Stand-in for the Enterprise Library Data block, which is not served here: only the members that
// EBuzzSchedulerBL calls. Each stored procedure runs as the PostgreSQL function of that name through Npgsql.
using System.Data;
using System.Linq;
using Npgsql;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public static class DatabaseFactory
    {
        public static Database CreateDatabase(string connectionString, bool isConnectionString)
        {
            // Npgsql knows SQL Server's pool size keys by other names.
            return new Database(connectionString.Replace("Max Pool Size", "Maximum Pool Size").Replace("Min Pool Size", "Minimum Pool Size"));
        }
    }

    public class Database
    {
        private readonly string strConnectionString;

        public Database(string connectionString)
        {
            strConnectionString = connectionString;
        }

        public DataSet ExecuteDataSet(string storedProcedureName, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(strConnectionString))
            {
                DataSet dsResult = new DataSet();
                new NpgsqlDataAdapter(CreateCommand(connection, storedProcedureName, values)).Fill(dsResult);
                return dsResult;
            }
        }

        public int ExecuteNonQuery(string storedProcedureName, params object[] values)
        {
            using (NpgsqlConnection connection = new NpgsqlConnection(strConnectionString))
            {
                connection.Open();
                return CreateCommand(connection, storedProcedureName, values).ExecuteNonQuery();
            }
        }

        private static NpgsqlCommand CreateCommand(NpgsqlConnection connection, string storedProcedureName, object[] values)
        {
            string strParameters = string.Join(", ", values.Select((value, i) => "$" + (i + 1)));
            NpgsqlCommand command = new NpgsqlCommand("SELECT * FROM " + storedProcedureName + "(" + strParameters + ")", connection);
            foreach (object value in values)
                command.Parameters.Add(new NpgsqlParameter { Value = value });
            return command;
        }
    }
}
