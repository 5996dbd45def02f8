// Stand-in for the GSql client (VALRELIO.Runtime.GSql.Client), which is not to be had: the factory
// names a native ADO.NET provider, and MySqlConnector is the only one here.
using System;
using System.Data;
using System.Data.Common;
using MySqlConnector;
using VALRELIO.Runtime.GSql.Client.ADO;

namespace VALRELIO.Runtime.GSql.Client
{
    public enum NativeDb
    {
        Oracle3
    }

    public class GSqlConnectionStringBuilder
    {
        public string NativeDBType { get; set; }
        public string NativeProvider { get; set; }
        public string TranslateMode { get; set; }
        public string NativeConnectionString { get; set; }
    }

    public class GSqlProviderFactory
    {
        internal string ProviderName { get; }

        public GSqlProviderFactory(string providerName)
        {
            ProviderName = providerName;
        }

        public static GSqlProviderFactory GetDefaultProviderFactory(NativeDb nativeDb)
        {
            return new GSqlProviderFactory(nativeDb.ToString());
        }

        public GSqlConnection CreateConnection()
        {
            return new GSqlConnection(this);
        }

        public IDbDataAdapter CreateDataAdapter()
        {
            return Native(ProviderName).CreateDataAdapter();
        }

        internal static DbProviderFactory Native(string providerName)
        {
            if (string.Equals(providerName, "MySqlConnector", StringComparison.OrdinalIgnoreCase))
            {
                return MySqlConnectorFactory.Instance;
            }
            throw new NotSupportedException("GSql stand-in: no native provider '" + providerName + "' here; only MySqlConnector is available.");
        }
    }
}
