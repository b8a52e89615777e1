// Stand-in for the host's queue (MilleBridge.Queue): its entries in a SQLite database (QUEUE, and
// QUEUE_HISTORY for the outcomes recorded), reached through the registered "System.Data.SQLite"
// provider. Insert is the host's side, putting an entry into the queue.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using Eu.Dedalus.MilleCommons.Beans.Beans;

namespace MilleBridge.Queue
{
    public class QueueEntry
    {
        public long Id { get; set; }
        public string Tipo { get; set; }
        public string Subtype { get; set; }
        public string Status { get; set; }
        public string Data { get; set; }
        public string DataSend { get; set; }
        public string Response { get; set; }
        public string PrescriptionId { get; set; }
        public IdMwUser UserIdMw { get; set; }
        public DateTime DateUpd { get; set; }
        public DateTime? DateSend { get; set; }
    }

    public class QueueConsumerDao : IDisposable
    {
        private const string Columns = "tipo, subtype, status, data, data_send, response, prescription_id, user_id_esa, date_upd, date_send";
        private readonly DbConnection connection;

        public QueueConsumerDao(string connectionString)
        {
            connection = DbProviderFactories.GetFactory("System.Data.SQLite").CreateConnection();
            connection.ConnectionString = connectionString;
            connection.Open();
            Execute("CREATE TABLE IF NOT EXISTS QUEUE (id INTEGER PRIMARY KEY AUTOINCREMENT, " + Columns + ")");
            Execute("CREATE TABLE IF NOT EXISTS QUEUE_HISTORY (queue_id INTEGER, " + Columns + ")");
        }

        public void Insert(QueueEntry entry)
        {
            entry.Id = Convert.ToInt64(Execute("INSERT INTO QUEUE (" + Columns + ") VALUES (@tipo, @subtype, @status, @data, @data_send, @response, @prescription_id, @user_id_esa, @date_upd, @date_send); SELECT last_insert_rowid()", Values(entry)));
        }

        /// <summary>
        /// The entries of those types and statuses, ordered by the fields given; the other filters
        /// of the host's signature are not used by the plug-in and are left out.
        /// </summary>
        public List<QueueEntry> Get(List<string> tipi, List<string> statuses, List<string> subtypes, DateTime? dal, DateTime? al, List<string> orderByFields, int? top, string userIdEsa)
        {
            List<object> parameters = new List<object>();
            string sql = "SELECT id, " + Columns + " FROM QUEUE WHERE " + In("tipo", tipi, parameters) + " AND " + In("status", statuses, parameters);
            if (orderByFields != null && orderByFields.Count > 0)
                sql += " ORDER BY " + string.Join(", ", orderByFields.Where(f => Columns.Contains(f))) + ", id";
            List<QueueEntry> entries = new List<QueueEntry>();
            using (DbCommand cmd = Command(sql, parameters.ToArray()))
            using (DbDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    entries.Add(new QueueEntry
                    {
                        Id = Convert.ToInt64(r["id"]),
                        Tipo = r["tipo"] as string,
                        Subtype = r["subtype"] as string,
                        Status = r["status"] as string,
                        Data = r["data"] as string,
                        DataSend = r["data_send"] as string,
                        Response = r["response"] as string,
                        PrescriptionId = r["prescription_id"] as string,
                        UserIdMw = IdMwUser.GetIdMw(r["user_id_esa"] as string),
                        DateUpd = Convert.ToDateTime(r["date_upd"]),
                        DateSend = r["date_send"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["date_send"])
                    });
                }
            }
            return entries;
        }

        public void Update(QueueEntry entry)
        {
            entry.DateUpd = DateTime.Now;
            List<object> values = Values(entry);
            values.AddRange(new object[] { "@id", entry.Id });
            Execute("UPDATE QUEUE SET status = @status, data = @data, response = @response, date_upd = @date_upd, date_send = @date_send WHERE id = @id", values);
        }

        public void UpdateHistory(QueueEntry entry)
        {
            List<object> values = Values(entry);
            values.AddRange(new object[] { "@id", entry.Id });
            Execute("INSERT INTO QUEUE_HISTORY (queue_id, " + Columns + ") VALUES (@id, @tipo, @subtype, @status, @data, @data_send, @response, @prescription_id, @user_id_esa, @date_upd, @date_send)", values);
        }

        /// <summary>Deletes the entries sent (S), in error (E) or set aside (W), as chosen, older than days.</summary>
        public void Delete(List<string> tipi, bool inviati, bool errati, bool sospesi, int days)
        {
            List<string> statuses = new List<string>();
            if (inviati) statuses.Add("S");
            if (errati) statuses.Add("E");
            if (sospesi) statuses.Add("W");
            List<object> parameters = new List<object> { "@limite", DateTime.Now.AddDays(-days) };
            Execute("DELETE FROM QUEUE WHERE date_upd < @limite AND " + In("status", statuses, parameters) + (tipi == null ? "" : " AND " + In("tipo", tipi, parameters)), parameters);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        private static List<object> Values(QueueEntry e)
        {
            return new List<object> { "@tipo", e.Tipo, "@subtype", e.Subtype, "@status", e.Status, "@data", e.Data, "@data_send", e.DataSend,
                "@response", e.Response, "@prescription_id", e.PrescriptionId, "@user_id_esa", e.UserIdMw?.IdEsa, "@date_upd", e.DateUpd, "@date_send", e.DateSend };
        }

        private static string In(string column, List<string> values, List<object> parameters)
        {
            List<string> names = new List<string>();
            foreach (string v in values)
            {
                string name = "@" + column + parameters.Count;
                parameters.Add(name);
                parameters.Add(v);
                names.Add(name);
            }
            return column + " IN (" + string.Join(", ", names) + ")";
        }

        private DbCommand Command(string sql, object[] parameters)
        {
            DbCommand cmd = connection.CreateCommand();
            cmd.CommandText = sql;
            for (int i = 0; i < parameters.Length; i += 2)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = (string)parameters[i];
                p.Value = parameters[i + 1] ?? DBNull.Value;
                if (parameters[i + 1] is DateTime) p.DbType = DbType.DateTime;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private object Execute(string sql, List<object> parameters = null)
        {
            using (DbCommand cmd = Command(sql, (parameters ?? new List<object>()).ToArray()))
                return cmd.ExecuteScalar();
        }
    }
}
