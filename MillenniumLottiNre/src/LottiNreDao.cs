/*
 * Keeps NRE batches in table LOTTI and single cached numbers in NRE_CACHE, through whichever
 * ADO.NET provider the invariant name selects. Every public method builds its SQL from the shared
 * column list and key fragment and hands name, value pairs to Execute, Scalar or Query. Each of
 * those opens its own connection, runs one command and disposes both, so no two calls share a
 * connection or a transaction. CheckDb has to run first on a database that lacks the tables. Lists
 * come back oldest first by DATA, and a batch stays usable while N is below TOT_NRE.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Millennium.LottiNre
{
    /// <summary>
    /// The batches (LOTTI) and the cache of single numbers (NRE_CACHE) in the database; a batch is
    /// identified by doctor, region, grouping, type, code and its minimum protocol.
    /// </summary>
    public class LottiNreDao
    {
        /// <summary>
        /// The column order here must match the VALUES list of InsertLotto; Query reads columns by
        /// name, so only the insert depends on the order.
        /// </summary>
        private const string Colonne = "CF, DATA, COD_REGIONE, COD_RAG_LOTTO, IDENTIFICATIVO_LOTTO, COD_LOTTO, MIN_PROTOCOLLO, MAX_PROTOCOLLO, TOT_NRE, N, PROTOCOLLO, NRE, DATA_UPD";
        /// <summary>
        /// A five-field key without MIN_PROTOCOLLO: EsisteLotto, DeleteLotto and Update append the
        /// MIN_PROTOCOLLO condition to reach one batch, while the five-code GetLotto uses this
        /// fragment alone and can match several batches.
        /// </summary>
        private const string ChiaveLotto = "CF = @cf AND COD_REGIONE = @codRegione AND COD_RAG_LOTTO = @codRagLotto AND IDENTIFICATIVO_LOTTO = @identificativoLotto AND COD_LOTTO = @codLotto";

        /// <summary>
        /// Resolved once in the constructor; Open uses it to create a fresh connection for every
        /// call.
        /// </summary>
        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        public LottiNreDao(string providerInvariantName, string connectionString)
        {
            // GetFactory throws ArgumentException when no provider is registered under that
            // invariant name, so a bad name fails here rather than at the first query.
            factory = DbProviderFactories.GetFactory(providerInvariantName);
            this.connectionString = connectionString;
        }

        public void CheckDb()
        {
            // IF NOT EXISTS makes both statements harmless to repeat, so CheckDb can run at every
            // start; a table that already exists is left as it is, columns included.
            Execute("CREATE TABLE IF NOT EXISTS LOTTI (CF VARCHAR(16), DATA DATETIME, COD_REGIONE VARCHAR(3), COD_RAG_LOTTO VARCHAR(2), IDENTIFICATIVO_LOTTO VARCHAR(1), COD_LOTTO VARCHAR(7), MIN_PROTOCOLLO INTEGER, MAX_PROTOCOLLO INTEGER, TOT_NRE INTEGER, N INTEGER, PROTOCOLLO INTEGER, NRE VARCHAR(20), DATA_UPD DATETIME)");
            Execute("CREATE TABLE IF NOT EXISTS NRE_CACHE (CF VARCHAR(16), DATA DATETIME, NRE VARCHAR(20))");
        }

        public void InsertLotto(Lotto lotto)
        {
            // Null properties go in as SQL NULL through Command; DataUpd is stored as the caller
            // set it, whereas Update overwrites it with the current time.
            Execute("INSERT INTO LOTTI (" + Colonne + ") VALUES (@cf, @data, @codRegione, @codRagLotto, @identificativoLotto, @codLotto, @minProtocollo, @maxProtocollo, @totNre, @n, @protocollo, @nre, @dataUpd)",
                "@cf", lotto.Cf, "@data", lotto.Data, "@codRegione", lotto.CodRegione, "@codRagLotto", lotto.CodRagLotto,
                "@identificativoLotto", lotto.IdentificativoLotto, "@codLotto", lotto.CodLotto, "@minProtocollo", lotto.MinProtocollo,
                "@maxProtocollo", lotto.MaxProtocollo, "@totNre", lotto.TotNre, "@n", lotto.N, "@protocollo", lotto.Protocollo,
                "@nre", lotto.Nre, "@dataUpd", lotto.DataUpd);
        }

        public bool EsisteLotto(string cf, string codRegione, string codRagLotto, string identificativoLotto, string codLotto, int minProtocollo)
        {
            // Scalar turns both "no row" and a NULL result into null, so any matching row makes
            // this true.
            return Scalar("SELECT 1 FROM LOTTI WHERE " + ChiaveLotto + " AND MIN_PROTOCOLLO = @minProtocollo",
                "@cf", cf, "@codRegione", codRegione, "@codRagLotto", codRagLotto, "@identificativoLotto", identificativoLotto, "@codLotto", codLotto, "@minProtocollo", minProtocollo) != null;
        }

        public Lotto GetLotto(string cf, string codRegione, string codRagLotto, string identificativoLotto, string codLotto)
        {
            // With no ORDER BY and no MIN_PROTOCOLLO in the filter, when several batches share
            // these five codes the one returned is whichever the database yields first.
            List<Lotto> lotti = Query("SELECT " + Colonne + " FROM LOTTI WHERE " + ChiaveLotto,
                "@cf", cf, "@codRegione", codRegione, "@codRagLotto", codRagLotto, "@identificativoLotto", identificativoLotto, "@codLotto", codLotto);
            return lotti.Count > 0 ? lotti[0] : null;
        }

        /// <summary>The doctor's first valid batch (numbers left), oldest first; null when none.</summary>
        public Lotto GetLotto(string cf)
        {
            List<Lotto> lotti = GetListaLottiValidi(cf);
            return lotti.Count > 0 ? lotti[0] : null;
        }

        public List<Lotto> GetListaLotti(string cf)
        {
            // ROWID breaks ties between equal DATA values, so batches stored with the same date
            // keep a stable order.
            return Query("SELECT " + Colonne + " FROM LOTTI WHERE CF = @cf ORDER BY DATA, ROWID", "@cf", cf);
        }

        public List<Lotto> GetListaLottiValidi(string cf)
        {
            // Valid means N < TOT_NRE: with TOT_NRE 100, a batch at N 99 still qualifies and one
            // at N 100 drops out.
            return Query("SELECT " + Colonne + " FROM LOTTI WHERE CF = @cf AND N < TOT_NRE ORDER BY DATA, ROWID", "@cf", cf);
        }

        public List<string> GetListaCodiciFiscali()
        {
            List<string> codici = new List<string>();
            using (DbConnection cnn = Open())
            using (DbCommand cmd = Command(cnn, "SELECT DISTINCT CF FROM LOTTI ORDER BY CF"))
            using (DbDataReader reader = cmd.ExecuteReader())
                while (reader.Read())
                    codici.Add(Convert.ToString(reader["CF"]));
            return codici;
        }

        public void DeleteLotto(Lotto lotto)
        {
            // The MIN_PROTOCOLLO condition limits the delete to this batch even when another batch
            // shares the five codes.
            Execute("DELETE FROM LOTTI WHERE " + ChiaveLotto + " AND MIN_PROTOCOLLO = @minProtocollo",
                "@cf", lotto.Cf, "@codRegione", lotto.CodRegione, "@codRagLotto", lotto.CodRagLotto, "@identificativoLotto", lotto.IdentificativoLotto, "@codLotto", lotto.CodLotto, "@minProtocollo", lotto.MinProtocollo);
        }

        /// <summary>Stores the batch's counters and next NRE; DataUpd becomes now.</summary>
        public void Update(Lotto lotto)
        {
            // Set on the passed object first, so the caller's Lotto and the stored row carry the
            // same timestamp.
            lotto.DataUpd = DateTime.Now;
            Execute("UPDATE LOTTI SET N = @n, PROTOCOLLO = @protocollo, NRE = @nre, TOT_NRE = @totNre, DATA_UPD = @dataUpd WHERE " + ChiaveLotto + " AND MIN_PROTOCOLLO = @minProtocollo",
                "@n", lotto.N, "@protocollo", lotto.Protocollo, "@nre", lotto.Nre, "@totNre", lotto.TotNre, "@dataUpd", lotto.DataUpd,
                "@cf", lotto.Cf, "@codRegione", lotto.CodRegione, "@codRagLotto", lotto.CodRagLotto, "@identificativoLotto", lotto.IdentificativoLotto, "@codLotto", lotto.CodLotto, "@minProtocollo", lotto.MinProtocollo);
        }

        public void InsertLottoToCache(Lotto lotto)
        {
            // Stores the batch's current Nre under the batch's Data, not the time of caching;
            // GetNreFromCache orders on this DATA.
            Execute("INSERT INTO NRE_CACHE (CF, DATA, NRE) VALUES (@cf, @data, @nre)", "@cf", lotto.Cf, "@data", lotto.Data, "@nre", lotto.Nre);
        }

        public bool EsisteNreIntoCache(string cf, string nre)
        {
            // True as soon as the pair exists once; InsertLottoToCache does not stop the same pair
            // from being stored twice.
            return Scalar("SELECT NRE FROM NRE_CACHE WHERE CF = @cf AND NRE = @nre", "@cf", cf, "@nre", nre) != null;
        }

        /// <summary>The doctor's oldest cached number; null when there is none.</summary>
        public string GetNreFromCache(string cf)
        {
            // ORDER BY DATA, ROWID with LIMIT 1 picks the oldest entry; when there is none, Scalar
            // returns null and the cast passes it through.
            return (string)Scalar("SELECT NRE FROM NRE_CACHE WHERE CF = @cf ORDER BY DATA, ROWID LIMIT 1", "@cf", cf);
        }

        public void DeleteNreFromCache(string nre)
        {
            // Filters on NRE alone, so every cached row holding that number is removed, whatever
            // its CF.
            Execute("DELETE FROM NRE_CACHE WHERE NRE = @nre", "@nre", nre);
        }

        #region Connessione e comandi

        private DbConnection Open()
        {
            // A new connection on every call; each caller of Open disposes it through using.
            DbConnection cnn = factory.CreateConnection();
            cnn.ConnectionString = connectionString;
            cnn.Open();
            return cnn;
        }

        /// <summary>Parameters come in name, value pairs.</summary>
        private static DbCommand Command(DbConnection cnn, string sql, params object[] parametri)
        {
            DbCommand cmd = cnn.CreateCommand();
            cmd.CommandText = sql;
            // The array holds name, value pairs, so its length must be even: with an odd count
            // parametri[i + 1] reads past the end and throws IndexOutOfRangeException. For
            // example, ("@cf", "X", "@n", 3) gives two parameters.
            for (int i = 0; i < parametri.Length; i += 2)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = (string)parametri[i];
                // ADO.NET sends SQL NULL only for DBNull.Value, so a null C# value is swapped for
                // it.
                p.Value = parametri[i + 1] ?? DBNull.Value;
                // DateTime values get an explicit DbType; every other value keeps the type the
                // provider infers.
                if (parametri[i + 1] is DateTime) p.DbType = DbType.DateTime;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        private void Execute(string sql, params object[] parametri)
        {
            using (DbConnection cnn = Open())
            using (DbCommand cmd = Command(cnn, sql, parametri))
                cmd.ExecuteNonQuery();
        }

        private object Scalar(string sql, params object[] parametri)
        {
            using (DbConnection cnn = Open())
            using (DbCommand cmd = Command(cnn, sql, parametri))
            {
                object value = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row comes back and DBNull.Value when the
                // first column is NULL; both become null, so callers test a single case.
                return value == DBNull.Value ? null : value;
            }
        }

        private List<Lotto> Query(string sql, params object[] parametri)
        {
            List<Lotto> lotti = new List<Lotto>();
            using (DbConnection cnn = Open())
            using (DbCommand cmd = Command(cnn, sql, parametri))
            using (DbDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Only DATA_UPD has a NULL fallback (DateTime.MinValue); the numeric columns
                    // and DATA get none from their Convert calls.
                    lotti.Add(new Lotto
                    {
                        Cf = Convert.ToString(r["CF"]),
                        Data = Convert.ToDateTime(r["DATA"]),
                        CodRegione = Convert.ToString(r["COD_REGIONE"]),
                        CodRagLotto = Convert.ToString(r["COD_RAG_LOTTO"]),
                        IdentificativoLotto = Convert.ToString(r["IDENTIFICATIVO_LOTTO"]),
                        CodLotto = Convert.ToString(r["COD_LOTTO"]),
                        MinProtocollo = Convert.ToInt32(r["MIN_PROTOCOLLO"]),
                        MaxProtocollo = Convert.ToInt32(r["MAX_PROTOCOLLO"]),
                        TotNre = Convert.ToInt32(r["TOT_NRE"]),
                        N = Convert.ToInt32(r["N"]),
                        Protocollo = Convert.ToInt32(r["PROTOCOLLO"]),
                        Nre = Convert.ToString(r["NRE"]),
                        DataUpd = r["DATA_UPD"] == DBNull.Value ? DateTime.MinValue : Convert.ToDateTime(r["DATA_UPD"])
                    });
                }
            }
            return lotti;
        }

        #endregion
    }
}
