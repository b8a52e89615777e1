// Stand-in for the host's X1V1Gateway: its resources are values that a test or the example sets;
// an unset one answers the default given by the caller.
using System.Collections.Generic;

namespace X1V1Gateway
{
    public static class X1V1GatewayUtils
    {
        public static readonly Dictionary<string, object> Resources = new Dictionary<string, object>();

        public static object GetX1V1Resource(string area, string section, string key, object defaultValue)
        {
            object value;
            return Resources.TryGetValue(area + "|" + section + "|" + key, out value) ? value : defaultValue;
        }
    }
}
