/*
 * Keeps a log of requests and responses in an SQLite file, reached through the provider-neutral
 * ADO.NET classes under the name System.Data.SQLite. The constructor ensures the HISTORY and LOGS
 * tables exist. After that, Write adds HISTORY rows, Find reads them back as HistoryEntry objects,
 * Delete trims old rows and Vacuum compacts the file. No connection outlives a call: each method
 * opens its own through EstablishConnection and disposes it, so the file name is the only shared
 * state.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data;

namespace CalreMex
{
    public class HistoryManager
    {
        #region Variabili interne

        /// <summary>
        /// Path placed after Data Source= in every connection string; it is set once by the
        /// constructor.
        /// </summary>
        private string m_filename;

        #endregion

        #region Costruttori

        /// <summary>
        /// The database is touched at once, so a missing provider or an unopenable file makes the
        /// constructor throw.
        /// </summary>
        public HistoryManager(string filename)
        {
            m_filename = filename;

            CreateDatabase();
        }

        #endregion

        #region Metodi privati

        /// <summary>
        /// Counts matching rows in sqlite_master for each table and runs CREATE TABLE only when the
        /// count is zero, so an existing file keeps its data.
        /// </summary>
        private void CreateDatabase()
        {
            using (DbConnection cnn = EstablishConnection())
            {
                string sql;

                // TABELLA "HISTORY"
                sql = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='HISTORY'";
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    int count = Convert.ToInt32(cmd.ExecuteScalar());

                    if (count == 0)
                    {
                        cmd.CommandText = "CREATE TABLE HISTORY (cfMedico VARCHAR(16), cfPaziente VARCHAR(16), operazione VARCHAR(50), dateIns DATETIME NOT NULL, request TEXT, response TEXT);";
                        cmd.ExecuteNonQuery();
                    }
                }

                // TABELLA "LOGS"
                sql = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name='LOGS'";
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    int count = Convert.ToInt32(cmd.ExecuteScalar());
                    if (count == 0)
                    {
                        cmd.CommandText = "CREATE TABLE LOGS (cfMedico VARCHAR(16), tipo VARCHAR(50), dateIns DATETIME NOT NULL, request TEXT, response TEXT);";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        private string Filename
        {
            get { return m_filename; }
        }

        #endregion

        #region Metodi pubblici

        /// <summary>
        /// Stamps the row with the local time of the call rather than a caller-supplied time, and
        /// stores servizio in the operazione column. Exceptions are not caught, so a failed insert
        /// reaches the caller.
        /// </summary>
        public void Write(string cfMedico, string cfPaziente, string servizio, string request, string response)
        {
            using (DbConnection cnn = EstablishConnection())
            {
                string sql = "INSERT INTO HISTORY (dateIns, cfMedico, cfPaziente, operazione, request, response) VALUES (@dateins, @cfmedico, @cfpaziente, @operazione, @request, @response)";

                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    // AddParameter only builds the parameter, so it is added to the collection
                    // here before its Value is set by name.
                    cmd.Parameters.Add(AddParameter(cmd, "@dateins", DbType.DateTime));
                    cmd.Parameters["@dateins"].Value = DateTime.Now;

                    cmd.Parameters.Add(AddParameter(cmd, "@cfmedico", DbType.String));
                    cmd.Parameters["@cfmedico"].Value = cfMedico;

                    cmd.Parameters.Add(AddParameter(cmd, "@cfpaziente", DbType.String));
                    cmd.Parameters["@cfpaziente"].Value = cfPaziente;

                    cmd.Parameters.Add(AddParameter(cmd, "@operazione", DbType.String));
                    cmd.Parameters["@operazione"].Value = servizio;

                    cmd.Parameters.Add(AddParameter(cmd, "@request", DbType.String));
                    cmd.Parameters["@request"].Value = request;

                    cmd.Parameters.Add(AddParameter(cmd, "@response", DbType.String));
                    cmd.Parameters["@response"].Value = response;

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Returns a new open connection that the caller owns and must dispose, which each method
        /// here does with using. GetFactory throws if the System.Data.SQLite provider is not
        /// registered.
        /// </summary>
        private DbConnection EstablishConnection()
        {
            DbProviderFactory f = DbProviderFactories.GetFactory("System.Data.SQLite");
            string conString = "Data Source=" + m_filename + ";Version=3;New=False;Compress=True;";
            DbConnection cnn = f.CreateConnection();
            cnn.ConnectionString = conString;
            cnn.Open();

            return cnn;
        }

        /// <summary>
        /// Creates a typed, named parameter from cmd without putting it in cmd.Parameters; callers
        /// add it themselves.
        /// </summary>
        private DbParameter AddParameter(DbCommand cmd, string key, DbType type)
        {
            DbParameter param = cmd.CreateParameter();
            param.DbType = type;
            param.ParameterName = key;
            return param;
        }

        /// <summary>
        /// Removes HISTORY rows whose dateIns is earlier than now minus days. For example, days =
        /// 30 keeps the last 30 days, and days = 0 removes every row older than this instant.
        /// </summary>
        public void Delete(string servizio, int days)
        {
            using (DbConnection cnn = EstablishConnection())
            {
                string sql = "DELETE FROM HISTORY WHERE dateIns < @datains";
                using (DbCommand cmd = cnn.CreateCommand())
                {
                    cmd.CommandText = sql;

                    cmd.Parameters.Add(AddParameter(cmd, "@datains", DbType.DateTime));
                    // Negating days turns it into a step back in time; a negative days would push
                    // the cutoff into the future.
                    cmd.Parameters["@datains"].Value = DateTime.Now.AddDays(days * -1);

                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rebuilds the file to reclaim space freed by deletions. Any failure is swallowed, so the
        /// caller cannot tell whether it ran.
        /// </summary>
        public void Vacuum()
        {
            try
            {
                using (DbConnection cnn = EstablishConnection())
                {
                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        string stm = "VACUUM";
                        cmd.CommandType = System.Data.CommandType.Text;
                        cmd.CommandText = stm;
                        cmd.Prepare();
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns the rows for one cfMedico between two days inclusive, narrowed to one operazione
        /// when tipo is non-empty. Exceptions are swallowed and the list built so far is returned,
        /// so an error can yield an empty or partial result.
        /// </summary>
        public List<HistoryEntry> Find(string cfMedico, DateTime dataDa, DateTime dataA, string tipo)
        {
            List<HistoryEntry> esito = new List<HistoryEntry>();

            try
            {
                using (DbConnection cnn = EstablishConnection())
                {
                    string sql = "SELECT * FROM history WHERE cfMedico = @cfmedico AND dateins >= @datada AND dateins <= @dataa";
                    // The same test guards both the extra condition and its parameter, so the SQL
                    // never names a parameter that was not added.
                    if (!string.IsNullOrEmpty(tipo))
                        sql += " AND operazione = @operazione";

                    using (DbCommand cmd = cnn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add(AddParameter(cmd, "@cfmedico", DbType.String));
                        cmd.Parameters["@cfmedico"].Value = cfMedico;
                        cmd.Parameters.Add(AddParameter(cmd, "@datada", DbType.DateTime));
                        // Both bounds are widened to whole days. A dataDa at 10:30 becomes 00:00
                        // of its day, and a dataA at 08:00 becomes 23:59:59 of its day.
                        cmd.Parameters["@datada"].Value = dataDa.Date;
                        cmd.Parameters.Add(AddParameter(cmd, "@dataa", DbType.DateTime));
                        cmd.Parameters["@dataa"].Value = dataA.Date.AddHours(23).AddMinutes(59).AddSeconds(59);
                        if (!string.IsNullOrEmpty(tipo))
                        {
                            cmd.Parameters.Add(AddParameter(cmd, "@operazione", DbType.String));
                            cmd.Parameters["@operazione"].Value = tipo;
                        }

                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                esito.Add(HistoryEntry_From_Reader(reader));
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            return esito;
        }

        /// <summary>
        /// Maps one row by column name. Convert.ToString turns NULL text columns into empty
        /// strings, while dateIns is NOT NULL in the table, so its conversion always has a value.
        /// </summary>
        private HistoryEntry HistoryEntry_From_Reader(DbDataReader reader)
        {
            HistoryEntry entry = new HistoryEntry();

            entry.DateIns = Convert.ToDateTime(reader["dateIns"]);
            entry.CfMedico = Convert.ToString(reader["cfMedico"]);
            entry.CfPaziente = Convert.ToString(reader["cfPaziente"]);
            entry.Operazione = Convert.ToString(reader["operazione"]);
            entry.Request = Convert.ToString(reader["request"]);
            entry.Response = Convert.ToString(reader["response"]);

            return entry;
        }

        #endregion
    }
}
