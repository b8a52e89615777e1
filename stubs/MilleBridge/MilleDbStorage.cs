// Stand-in for the host's MilleBridge library: MilleDbStorage runs SQL on the host database (here a
// SQLite database through the registered "System.Data.SQLite" provider); MilleBridgeUtility makes
// the host's short unique ids.
using System;
using System.Data.Common;
using Utility;

namespace MilleBridge
{
    public class MilleDbStorage : IDisposable
    {
        private readonly DbConnection connection;

        public MilleDbStorage(DBConnectionParams parameters)
        {
            ProviderFactory = DbProviderFactories.GetFactory("System.Data.SQLite");
            connection = ProviderFactory.CreateConnection();
            connection.ConnectionString = parameters.ConnectionString();
            connection.Open();
        }

        public DbProviderFactory ProviderFactory { get; }

        public object ScalarExecute(string sql)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteScalar();
            }
        }

        public int SqlExecute(string sql)
        {
            using (DbCommand cmd = connection.CreateCommand())
            {
                cmd.CommandText = sql;
                return cmd.ExecuteNonQuery();
            }
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }

    public static class MilleBridgeUtility
    {
        public static string getUid6()
        {
            return Guid.NewGuid().ToString("N").Substring(0, 6).ToUpperInvariant();
        }
    }
}
