// Stand-in for the host's Utility library: the host database's connection string and its
// parameters, and the host's yes/no parsing. The connection string is what a test or the example
// sets; by default a SQLite file beside the program.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Utility
{
    public static class GenericUtils
    {
        public static string DbConnectionString = "Data Source=millewin.db3";

        public static string MilleDbCnnString()
        {
            return DbConnectionString;
        }

        public static DBConnectionParams GetParamsFromMillePs_dsn(string dsn)
        {
            DBConnectionParams p = new DBConnectionParams();
            foreach (string part in (dsn ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                    p.Values[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim();
            }
            return p;
        }

        public static bool string2logic(string value)
        {
            string v = (value ?? "").Trim().ToLowerInvariant();
            return v == "true" || v == "1" || v == "si" || v == "s" || v == "yes" || v == "y";
        }
    }

    public class DBConnectionParams
    {
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();

        public string ConnectionString()
        {
            return string.Join(";", Values.Select(kv => kv.Key + "=" + kv.Value));
        }
    }
}
